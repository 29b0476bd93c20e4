/*
 * Creates the ContaCredito table when this migration is applied, with a cascading link from each
 * row to a Conta row.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpContaCredito(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ContaCredito",
                columns: table => new
                {
                    CCUsuarioID = table.Column<int>(type: "int", nullable: false),
                    CCContaID = table.Column<int>(type: "int", nullable: false),
                    CCMesano = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one row per user, account and CCMesano value, so
                    // inserting a duplicate triple fails.
                    table.PrimaryKey("PK__ContaCre__14C8A5C27E37CA5B", x => new { x.CCUsuarioID, x.CCContaID, x.CCMesano });
                    // The column order pairs CCContaID with ContaID and CCUsuarioID with
                    // UsuarioId, and deleting a Conta row removes its ContaCredito rows.
                    table.ForeignKey(
                        name: "ICONTACREDITO1",
                        columns: x => new { x.CCContaID, x.CCUsuarioID },
                        principalTable: "Conta",
                        principalColumns: new[] { "ContaID", "UsuarioId" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
