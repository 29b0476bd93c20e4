/*
 * Reverses a schema step with Entity Framework Core: Down removes five tables, then a set of
 * indexes, then columns such as SyncId, IsDeleted and UpdatedAt from many tables. Finally it
 * returns two columns to their earlier definitions. Up applies no operations, so applying this
 * migration changes nothing, and only rolling it back alters the database. Within Down, each index
 * is dropped before any column is dropped, because SQL Server refuses to drop a column that an
 * index still references.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddLlmUsageLog : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nenhuma parte desta migração traz as operações de Up; só o Down foi preservado.
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Whole tables go first, and all their rows are lost, so a rollback cannot be undone
            // without a backup.
            migrationBuilder.DropTable(
                name: "AlertaUsuario");

            migrationBuilder.DropTable(
                name: "ConfiguracaoAlerta");

            migrationBuilder.DropTable(
                name: "LlmUsageLog");

            migrationBuilder.DropTable(
                name: "LogSistema");

            migrationBuilder.DropTable(
                name: "UsuarioExclusaoLog");

            // Indexes are removed before the column drops below. If these calls came after the
            // columns, a column still covered by one of these indexes would block its own
            // DropColumn.
            migrationBuilder.DropIndex(
                name: "IX_Subcategoria_SyncId",
                table: "Subcategoria");

            migrationBuilder.DropIndex(
                name: "IX_PlanejamentoSubCategoria_SyncId",
                table: "PlanejamentoSubCategoria");

            migrationBuilder.DropIndex(
                name: "IX_PlanejamentoCategoria_SyncId",
                table: "PlanejamentoCategoria");

            migrationBuilder.DropIndex(
                name: "IX_Planejamento_SyncId",
                table: "Planejamento");

            migrationBuilder.DropIndex(
                name: "IX_Movimentacao_SyncId",
                table: "Movimentacao");

            // Movimentacao has a second index besides its SyncId one, and both must be gone before
            // that table's columns are dropped.
            migrationBuilder.DropIndex(
                name: "IX_Movimentacao_SyncPull",
                table: "Movimentacao");

            migrationBuilder.DropIndex(
                name: "IX_ContaCredito_SyncId",
                table: "ContaCredito");

            migrationBuilder.DropIndex(
                name: "IX_Conta_SyncId",
                table: "Conta");

            migrationBuilder.DropIndex(
                name: "IX_Categoria_SyncId",
                table: "Categoria");

            // Every DropColumn here discards the column's data for all rows, so sync identifiers,
            // soft-delete flags and timestamps cannot be recovered by running Up again.
            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "Subcategoria");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "PlanejamentoSubCategoria");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "PlanejamentoCategoria");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Planejamento");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "Planejamento");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "Planejamento");

            migrationBuilder.DropColumn(
                name: "MovimentacaoControle",
                table: "Movimentacao");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "Movimentacao");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "ContaCredito");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "ContaCredito");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "ContaCredito");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "Categoria");

            // Columns on BancoImportacao and Banco are dropped the same way, including the
            // provider column on Banco.
            migrationBuilder.DropColumn(
                name: "CsvLayout",
                table: "BancoImportacao");

            migrationBuilder.DropColumn(
                name: "BancoLlmProvider",
                table: "Banco");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "Banco");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "Banco");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "Banco");

            // UsuarioSobrenome goes back from nullable to non-nullable. Rows that hold NULL would
            // make this change fail, so a default value is supplied alongside it.
            migrationBuilder.AlterColumn<string>(
                name: "UsuarioSobrenome",
                table: "Usuario",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "nvarchar(100)",
                oldMaxLength: 100,
                oldNullable: true);

            // BancoPrompt goes back from unbounded non-Unicode text to fixed-length Unicode of 20
            // characters. A stored value longer than 20 characters makes this change fail, and
            // shorter values are padded with trailing spaces to fill the fixed length.
            migrationBuilder.AlterColumn<string>(
                name: "BancoPrompt",
                table: "Banco",
                type: "nchar(20)",
                fixedLength: true,
                maxLength: 20,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "varchar(max)",
                oldUnicode: false);
        }
    }
}
