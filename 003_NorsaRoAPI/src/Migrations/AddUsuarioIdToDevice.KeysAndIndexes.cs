/*
 * Changes the primary keys, indexes and foreign keys of several tables as part of a migration:
 * UpKeysAndIndexes applies the change and DownKeysAndIndexes reverses it. Both follow the same
 * order: drop foreign keys, then drop primary keys and indexes, rename, add the new primary keys,
 * create indexes, and add foreign keys last. Foreign keys come last because each one needs the
 * referenced key or composite key to exist already. Several keys end up with one column fewer
 * after Up, and Down restores the wider forms.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpKeysAndIndexes(MigrationBuilder migrationBuilder)
        {
            // These constraints are dropped first because some of the keys removed below are
            // referenced by or built over them, and the database refuses to drop a key that a live
            // foreign key still depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_Movimentacao",
                table: "DespesaFixa");

            migrationBuilder.DropForeignKey(
                name: "FK_UsuarioCategoriaPriv",
                table: "UsuarioCategoriaPriv");

            migrationBuilder.DropForeignKey(
                name: "FK_ConviteDevice_Usuario",
                table: "ConviteDevice");

            migrationBuilder.DropPrimaryKey(
                name: "PK_UsuarioCategoriaPriv",
                table: "UsuarioCategoriaPriv");

            migrationBuilder.DropPrimaryKey(
                name: "PK_UsuarioCategoria",
                table: "UsuarioCategoria");

            // Up drops these two single-column indexes and does not recreate them; only the
            // reverse method rebuilds them.
            migrationBuilder.DropIndex(
                name: "IX_UsuarioCategoria_UsuarioId",
                table: "UsuarioCategoria");

            migrationBuilder.DropIndex(
                name: "IX_UsuarioCategoria_CategoriaID",
                table: "UsuarioCategoria");

            // The name indexes on Usuario and Privilegios are removed here with no replacement in
            // Up.
            migrationBuilder.DropIndex(
                name: "IX_Usuario_Nome",
                table: "Usuario");

            // Each of these four keys is recreated below with one column fewer than the form the
            // reverse method restores.
            migrationBuilder.DropPrimaryKey(
                name: "PK_SubCategoryAncora",
                table: "SubCategoryAncora");

            migrationBuilder.DropPrimaryKey(
                name: "PK_PushDevice",
                table: "PushDevice");

            migrationBuilder.DropIndex(
                name: "IX_Privilegios_Name",
                table: "Privilegios");

            migrationBuilder.DropPrimaryKey(
                name: "PK_DespesaFixa",
                table: "DespesaFixa");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ConviteDevice",
                table: "ConviteDevice");

            // Once this index is gone, nothing in Up re-enforces unique Token values; the reverse
            // method recreates it with unique set.
            migrationBuilder.DropIndex(
                name: "IX_ConviteDevice_Token",
                table: "ConviteDevice");

            migrationBuilder.DropIndex(
                name: "IDESPESAFIIXA1",
                table: "Categoria");

            migrationBuilder.RenameIndex(
                name: "IX_ConviteDevice_UsuarioId",
                table: "ConviteDevice",
                newName: "IX_ConviteDevice_UsuarioOrigemId");

            // Adding a narrower key fails on existing duplicates. For example, UsuarioCategoria
            // rows (1, 5, 2) and (1, 5, 3) were distinct under the old key that included
            // PrivilegioID, but both become (1, 5) under this one.
            migrationBuilder.AddPrimaryKey(
                name: "PK_UsuarioCategoriaPriv",
                table: "UsuarioCategoriaPriv",
                columns: new[] { "UsuarioId", "PrivilegioID" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_UsuarioCategoria",
                table: "UsuarioCategoria",
                columns: new[] { "UsuarioId", "CategoriaID" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_SubCategoryAncora",
                table: "SubCategoryAncora",
                columns: new[] { "SubcategoryID", "AnchorType" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_PushDevice",
                table: "PushDevice",
                columns: new[] { "Token", "UsuarioID" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_DespesaFixa",
                table: "DespesaFixa",
                columns: new[] { "UsuarioID", "DespesaFixaID" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_ConviteDevice",
                table: "ConviteDevice",
                column: "Id");

            migrationBuilder.CreateIndex(
                name: "IDESPESAFIIXA1",
                table: "DespesaFixa",
                columns: new[] { "UsuarioId", "MovimentacaoID" });

            migrationBuilder.CreateIndex(
                name: "IDESPESAFIIXA1",
                table: "Categoria",
                column: "CategoriaID");

            // With cascade, deleting a Movimentacao row also deletes the DespesaFixa rows that
            // match it on both columns.
            migrationBuilder.AddForeignKey(
                name: "FK_DespesaFixa_Movimentacao",
                table: "DespesaFixa",
                columns: new[] { "UsuarioId", "MovimentacaoID" },
                principalTable: "Movimentacao",
                principalColumns: new[] { "UsuarioId", "MovimentacaoID" },
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_UsuarioCategoriaPriv_UsuarioCategoria",
                table: "UsuarioCategoriaPriv",
                columns: new[] { "UsuarioId", "CategoriaID" },
                principalTable: "UsuarioCategoria",
                principalColumns: new[] { "UsuarioId", "CategoriaID" },
                onDelete: ReferentialAction.Cascade);

            // Restrict blocks deleting a Usuario row while any ConviteDevice row still points to
            // it through UsuarioOrigemId.
            migrationBuilder.AddForeignKey(
                name: "FK_ConviteDevice_Usuario",
                table: "ConviteDevice",
                column: "UsuarioOrigemId",
                principalTable: "Usuario",
                principalColumn: "UsuarioID",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        private void DownKeysAndIndexes(MigrationBuilder migrationBuilder)
        {
            // The reverse method starts the same way, removing the foreign keys Up added before
            // touching the keys they rely on.
            migrationBuilder.DropForeignKey(
                name: "FK_DespesaFixa_Movimentacao",
                table: "DespesaFixa");

            migrationBuilder.DropForeignKey(
                name: "FK_UsuarioCategoriaPriv_UsuarioCategoria",
                table: "UsuarioCategoriaPriv");

            migrationBuilder.DropForeignKey(
                name: "FK_ConviteDevice_Usuario",
                table: "ConviteDevice");

            migrationBuilder.DropPrimaryKey(
                name: "PK_UsuarioCategoriaPriv",
                table: "UsuarioCategoriaPriv");

            migrationBuilder.DropPrimaryKey(
                name: "PK_UsuarioCategoria",
                table: "UsuarioCategoria");

            migrationBuilder.DropPrimaryKey(
                name: "PK_SubCategoryAncora",
                table: "SubCategoryAncora");

            migrationBuilder.DropPrimaryKey(
                name: "PK_PushDevice",
                table: "PushDevice");

            migrationBuilder.DropPrimaryKey(
                name: "PK_DespesaFixa",
                table: "DespesaFixa");

            migrationBuilder.DropPrimaryKey(
                name: "PK_ConviteDevice",
                table: "ConviteDevice");

            // Both indexes share one name, so the table argument is what tells these two drops
            // apart.
            migrationBuilder.DropIndex(
                name: "IDESPESAFIIXA1",
                table: "DespesaFixa");

            migrationBuilder.DropIndex(
                name: "IDESPESAFIIXA1",
                table: "Categoria");

            // This puts back the index name that existed before Up.
            migrationBuilder.RenameIndex(
                name: "IX_ConviteDevice_UsuarioOrigemId",
                table: "ConviteDevice",
                newName: "IX_ConviteDevice_UsuarioId");

            // Restoring a wider key cannot hit duplicates that the narrower key allowed, since
            // rows unique on two columns stay unique on three, provided the added column holds no
            // nulls.
            migrationBuilder.AddPrimaryKey(
                name: "PK_UsuarioCategoriaPriv",
                table: "UsuarioCategoriaPriv",
                columns: new[] { "UsuarioId", "PrivilegioID", "CategoriaID" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_UsuarioCategoria",
                table: "UsuarioCategoria",
                columns: new[] { "UsuarioId", "CategoriaID", "PrivilegioID" });

            // These recreate the single-column and name indexes that Up dropped without replacing
            // them.
            migrationBuilder.CreateIndex(
                name: "IX_UsuarioCategoria_UsuarioId",
                table: "UsuarioCategoria",
                column: "UsuarioId");

            migrationBuilder.CreateIndex(
                name: "IX_UsuarioCategoria_CategoriaID",
                table: "UsuarioCategoria",
                column: "CategoriaID");

            migrationBuilder.CreateIndex(
                name: "IX_Usuario_Nome",
                table: "Usuario",
                column: "Nome");

            migrationBuilder.AddPrimaryKey(
                name: "PK_SubCategoryAncora",
                table: "SubCategoryAncora",
                columns: new[] { "SubcategoryID", "AnchorType", "UsuarioId" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_PushDevice",
                table: "PushDevice",
                columns: new[] { "Token", "UsuarioID", "UsuarioId" });

            migrationBuilder.CreateIndex(
                name: "IX_Privilegios_Name",
                table: "Privilegios",
                column: "Name");

            migrationBuilder.AddPrimaryKey(
                name: "PK_DespesaFixa",
                table: "DespesaFixa",
                columns: new[] { "UsuarioID", "DespesaFixaID", "UsuarioId" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_ConviteDevice",
                table: "ConviteDevice",
                columns: new[] { "Id", "UsuarioOrigemId" });

            // Creating this unique index fails if rows with equal Token values were inserted while
            // Up's schema was in place.
            migrationBuilder.CreateIndex(
                name: "IX_ConviteDevice_Token",
                table: "ConviteDevice",
                column: "Token",
                unique: true);

            // The SqlServer:Include annotation stores the listed columns in the index leaf level,
            // so lookups by CategoriaID can return them without reading the base table.
            migrationBuilder.CreateIndex(
                name: "IDESPESAFIIXA1",
                table: "Categoria",
                column: "CategoriaID")
                .Annotation("SqlServer:Include", new[] { "Nome", "Tipo", "PrivilegioID", "Element", "AtribuicaoId" });

            migrationBuilder.AddForeignKey(
                name: "FK_Movimentacao",
                table: "DespesaFixa",
                columns: new[] { "UsuarioID", "MovimentacaoID" },
                principalTable: "Movimentacao",
                principalColumns: new[] { "UsuarioId", "MovimentacaoID" },
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_UsuarioCategoriaPriv",
                table: "UsuarioCategoriaPriv",
                columns: new[] { "UsuarioId", "CategoriaID", "PrivilegioID" },
                principalTable: "UsuarioCategoria",
                principalColumns: new[] { "UsuarioId", "CategoriaID", "PrivilegioID" },
                onDelete: ReferentialAction.Cascade);

            // The restored constraint targets the UsuarioId column instead of UsuarioOrigemId and
            // keeps Restrict on delete.
            migrationBuilder.AddForeignKey(
                name: "FK_ConviteDevice_Usuario",
                table: "ConviteDevice",
                column: "UsuarioId",
                principalTable: "Usuario",
                principalColumn: "UsuarioID",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
