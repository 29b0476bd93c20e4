/*
 * Creates the ContaSaldoHistorico table, which holds one decimal value per user, account and date,
 * and links each row to a ContaSaldo row through the shared UsuarioId and ContaSaldoContaID
 * columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpContaSaldoHistorico(MigrationBuilder migrationBuilder)
        {
            // All four columns are non-nullable, and the value column keeps two fractional digits.
            migrationBuilder.CreateTable(
                name: "ContaSaldoHistorico",
                columns: table => new
                {
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    ContaSaldoContaID = table.Column<long>(type: "bigint", nullable: false),
                    ContaSaldoHistoricoData = table.Column<DateOnly>(type: "date", nullable: false),
                    ContaSaldoHistoricoValor = table.Column<decimal>(type: "decimal(18,2)", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows only one row per user, account and date, so a
                    // second value for the same day must update the existing row rather than
                    // insert a new one.
                    table.PrimaryKey("PK__ContaSal__72B4A912DB5DE215", x => new { x.UsuarioId, x.ContaSaldoContaID, x.ContaSaldoHistoricoData });
                    // A history row needs an existing ContaSaldo row with the same UsuarioId and
                    // ContaSaldoContaID, so that balance row must be inserted first.
                    table.ForeignKey(
                        name: "ICONTASALDOHISTORICO1",
                        columns: x => new { x.UsuarioId, x.ContaSaldoContaID },
                        principalTable: "ContaSaldo",
                        principalColumns: new[] { "UsuarioId", "ContaSaldoContaID" });
                });
        }
    }
}
