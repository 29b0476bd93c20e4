/*
 * Creates and drops the ChecklistItemPorReserva table as one part of a partial migration class: a
 * private Up half builds it and a private Down half removes it. Its composite foreign keys point
 * at the existing Reserva and ComodoItem tables, so those tables must exist before the create
 * runs.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NorsaRo.API.Data;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpChecklistItemPorReserva(MigrationBuilder migrationBuilder)
        {
            // Only the three key columns are required; every ch, chi and chii column is a nullable
            // int or nvarchar(max).
            migrationBuilder.CreateTable(
                name: "ChecklistItemPorReserva",
                columns: table => new
                {
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    ReservaId = table.Column<int>(type: "int", nullable: false),
                    ChecklistId = table.Column<int>(type: "int", nullable: false),
                    chUsuarioId = table.Column<int>(type: "int", nullable: true),
                    chPropriedadeId = table.Column<int>(type: "int", nullable: true),
                    chComodoId = table.Column<int>(type: "int", nullable: true),
                    chComodoItemId = table.Column<int>(type: "int", nullable: true),
                    chi_Item = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    chi_ordem = table.Column<int>(type: "int", nullable: true),
                    chii_Item = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    chii_ordem = table.Column<int>(type: "int", nullable: true),
                    chi_Status = table.Column<int>(type: "int", nullable: true),
                    chi_CheckStatus = table.Column<int>(type: "int", nullable: true),
                    chii_Status = table.Column<int>(type: "int", nullable: true),
                    chii_CheckStatus = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key allows one row per user, reservation and checklist
                    // combination, so inserting the same triple twice fails.
                    table.PrimaryKey("PK__Checklis__9C486987C20F856E", x => new { x.UsuarioId, x.ReservaId, x.ChecklistId });
                    // Each row must match a Reserva row with the same user and reservation ids;
                    // NoAction rejects deleting that reservation while rows still reference it.
                    table.ForeignKey(
                        name: "ICHECKLIST1",
                        columns: x => new { x.UsuarioId, x.ReservaId },
                        principalTable: "Reserva",
                        principalColumns: new[] { "UsuarioId", "ReservaId" },
                        onDelete: ReferentialAction.NoAction);
                    // This key pairs ReservaId with the nullable chUsuarioId, so SQL Server skips
                    // the check for rows where chUsuarioId is null.
                    table.ForeignKey(
                        name: "ICHECKLIST2",
                        columns: x => new { x.chUsuarioId, x.ReservaId },
                        principalTable: "Reserva",
                        principalColumns: new[] { "UsuarioId", "ReservaId" },
                        onDelete: ReferentialAction.NoAction);
                    // All four columns are nullable, so the ComodoItem link is checked only when
                    // every one of them holds a value.
                    table.ForeignKey(
                        name: "ICHECKLIST3",
                        columns: x => new { x.chUsuarioId, x.chPropriedadeId, x.chComodoId, x.chComodoItemId },
                        principalTable: "ComodoItem",
                        principalColumns: new[] { "UsuarioId", "PropriedadeId", "ComodoId", "ComodoItemId" },
                        onDelete: ReferentialAction.NoAction);
                });
        }

        /// <inheritdoc />
        private void DownChecklistItemPorReserva(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its keys, leaving Reserva and ComodoItem unchanged.
            migrationBuilder.DropTable(
                name: "ChecklistItemPorReserva");
        }
    }
}
