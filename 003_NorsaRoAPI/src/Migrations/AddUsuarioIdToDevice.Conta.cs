/*
 * Holds one part of a migration class that creates the Conta table on PostgreSQL, keyed by an
 * identity column and linked to the Usuario and Banco tables, and that removes it again in
 * DownConta.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpConta(MigrationBuilder migrationBuilder)
        {
            // ContaID uses identity-by-default, so the database fills it unless an insert supplies
            // a value; BancoID may be null, UsuarioId may not.
            migrationBuilder.CreateTable(
                name: "Conta",
                columns: table => new
                {
                    ContaID = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    BancoID = table.Column<int>(type: "integer", nullable: true),
                    UsuarioId = table.Column<int>(type: "integer", nullable: false),
                    DataCriacao = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Grupos = table.Column<string>(type: "varchar", maxLength: 15, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK__Conta__657CC3AF2A5B399B", x => x.ContaID);
                    // The Usuario table must already exist; with no onDelete given, deleting a
                    // user that accounts still reference is refused.
                    table.ForeignKey(
                        name: "ICONTA1",
                        column: x => x.UsuarioId,
                        principalTable: "Usuario",
                        principalColumn: "UsuarioID");
                    // Rows with a null BancoID skip this check; the Banco table must already
                    // exist.
                    table.ForeignKey(
                        name: "ICONTA2",
                        column: x => x.BancoID,
                        principalTable: "Banco",
                        principalColumn: "BancoID");
                });
        }

        /// <inheritdoc />
        private void DownConta(MigrationBuilder migrationBuilder)
        {
            // Reverses UpConta, discarding every Conta row together with the table's key
            // constraints.
            migrationBuilder.DropTable(
                name: "Conta");
        }
    }
}
