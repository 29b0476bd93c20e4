/*
 * Builds the ReservaCusto table for this migration's Up step: one cost line per reservation, keyed
 * by user, reservation and a sequence number, and tied to a product and a service through seven
 * foreign keys. Every column is non-nullable, so each row must carry both a product reference and
 * a service reference.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpReservaCusto(MigrationBuilder migrationBuilder)
        {
            // No column is marked as identity, so inserts must supply ReservaCustoID themselves.
            migrationBuilder.CreateTable(
                name: "ReservaCusto",
                columns: table => new
                {
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    ReservaId = table.Column<int>(type: "int", nullable: false),
                    ReservaCustoID = table.Column<int>(type: "int", nullable: false),
                    ProdutoUsuarioUsuarioID = table.Column<int>(type: "int", nullable: false),
                    ProdutoUsuarioProdutoID = table.Column<int>(type: "int", nullable: false),
                    ServicousuarioUsuarioID = table.Column<int>(type: "int", nullable: false),
                    ServicousuarioServicoID = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // A second cost line for the same user and reservation needs a new
                    // ReservaCustoID, because repeating one violates this key.
                    table.PrimaryKey("PK__ReservaC__4F60DA79853DF249", x => new { x.UsuarioId, x.ReservaId, x.ReservaCustoID });
                    // Columns pair with principal columns by position: ProdutoUsuarioProdutoID
                    // maps to ProdutoId and ProdutoUsuarioUsuarioID to UsuarioId, so reordering
                    // either list changes the relationship.
                    table.ForeignKey(
                        name: "GX_001V00A6",
                        columns: x => new { x.ProdutoUsuarioProdutoID, x.ProdutoUsuarioUsuarioID },
                        principalTable: "Produto",
                        principalColumns: new[] { "ProdutoId", "UsuarioId" });
                    table.ForeignKey(
                        name: "GX_001V00AI",
                        columns: x => new { x.ServicousuarioServicoID, x.ServicousuarioUsuarioID },
                        principalTable: "Servico",
                        principalColumns: ["ServicoID", "UsuarioId"]);
                    table.ForeignKey(
                        name: "IRESERVACUSTO1",
                        columns: x => new { x.UsuarioId, x.ReservaId },
                        principalTable: "Reserva",
                        principalColumns: ["UsuarioId", "ReservaId"]);
                    // ReservaId is reused with the product's user column, so the product's user
                    // must also own that reservation; for example, a row with UsuarioId 5,
                    // ReservaId 12 and product user 7 fails unless Reserva (7, 12) exists.
                    table.ForeignKey(
                        name: "IRESERVACUSTO2",
                        columns: x => new { x.ProdutoUsuarioUsuarioID, x.ReservaId },
                        principalTable: "Reserva",
                        principalColumns: new[] { "UsuarioId", "ReservaId" });
                    table.ForeignKey(
                        name: "IRESERVACUSTO3",
                        columns: x => new { x.ProdutoUsuarioUsuarioID, x.ProdutoUsuarioProdutoID },
                        principalTable: "ProdutoUsuario",
                        principalColumns: ["UsuarioId", "ProdutoId"]);
                    // The service's user column follows the same rule: paired with ReservaId, it
                    // must match an existing Reserva row.
                    table.ForeignKey(
                        name: "IRESERVACUSTO4",
                        columns: x => new { x.ServicousuarioUsuarioID, x.ReservaId },
                        principalTable: "Reserva",
                        principalColumns: ["UsuarioId", "ReservaId"]);
                    // The service pair is checked against ServicoUsuario as well as Servico, so
                    // both tables need a matching row.
                    table.ForeignKey(
                        name: "IRESERVACUSTO5",
                        columns: x => new { x.ServicousuarioUsuarioID, x.ServicousuarioServicoID },
                        principalTable: "ServicoUsuario",
                        principalColumns: ["UsuarioId", "ServicoID"]);
                });
        }
    }
}
