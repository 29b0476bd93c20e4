/*
 * Defines the composite primary key of the ProprietarioProp_Custo table and links its columns to
 * Produto, Servico, Propriedade, ProdutoUsuario and ServicoUsuario through foreign keys. Each
 * composite foreign key lists its columns in the same order as the principal key columns. The
 * referenced tables and their keys must therefore exist before these statements run.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpProprietarioPropCustoKeys(MigrationBuilder migrationBuilder)
        {
            // Rows are unique per user, property and cost id, so the same cost id may repeat under
            // another user or property.
            migrationBuilder.AddPrimaryKey(
                name: "PK__Propried__A5810DF3D7507BC2",
                table: "ProprietarioProp_Custo",
                columns: new[] { "UsuarioId", "PropriedadeId", "PropriedadeCustoID" });

            // Single-column link from the product id column to Produto; the composite key
            // IPROPRIEDADECUSTO3 further ties it to the product's user.
            migrationBuilder.AddForeignKey(
                name: "GX_001X00A6",
                table: "ProprietarioProp_Custo",
                column: "ProdutoUsuarioProdutoID",
                principalTable: "Produto",
                principalColumn: "ProdutoId");

            migrationBuilder.AddForeignKey(
                name: "GX_001X00AI",
                table: "ProprietarioProp_Custo",
                column: "ServicousuarioServicoID",
                principalTable: "Servico",
                principalColumn: "ServicoID");

            // A row with UsuarioId 5 and PropriedadeId 7 needs a Propriedade row keyed (5, 7).
            migrationBuilder.AddForeignKey(
                name: "IPROPRIEDADECUSTO1",
                table: "ProprietarioProp_Custo",
                columns: new[] { "UsuarioId", "PropriedadeId" },
                principalTable: "Propriedade",
                principalColumns: new[] { "UsuarioId", "PropriedadeId" });

            // PropriedadeId is reused here, so the same property must also exist under the
            // product's user id.
            migrationBuilder.AddForeignKey(
                name: "IPROPRIEDADECUSTO2",
                table: "ProprietarioProp_Custo",
                columns: new[] { "ProdutoUsuarioUsuarioID", "PropriedadeId" },
                principalTable: "Propriedade",
                principalColumns: new[] { "UsuarioId", "PropriedadeId" });

            migrationBuilder.AddForeignKey(
                name: "IPROPRIEDADECUSTO3",
                table: "ProprietarioProp_Custo",
                columns: new[] { "ProdutoUsuarioUsuarioID", "ProdutoUsuarioProdutoID" },
                principalTable: "ProdutoUsuario",
                principalColumns: new[] { "UsuarioId", "ProdutoId" });

            // Same pairing of PropriedadeId, this time with the service's user id.
            migrationBuilder.AddForeignKey(
                name: "IPROPRIEDADECUSTO4",
                table: "ProprietarioProp_Custo",
                columns: new[] { "ServicousuarioUsuarioID", "PropriedadeId" },
                principalTable: "Propriedade",
                principalColumns: new[] { "UsuarioId", "PropriedadeId" });

            // The service's user and service id must match an existing ServicoUsuario row, as the
            // product pair does in IPROPRIEDADECUSTO3.
            migrationBuilder.AddForeignKey(
                name: "IPROPRIEDADECUSTO5",
                table: "ProprietarioProp_Custo",
                columns: new[] { "ServicousuarioUsuarioID", "ServicousuarioServicoID" },
                principalTable: "ServicoUsuario",
                principalColumns: new[] { "UsuarioId", "ServicoID" });
        }
    }
}
