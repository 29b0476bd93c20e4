/*
 * Adds three tables and two indexes, and removes them again, as part of the AddUsuarioIdToDevice
 * migration. The up helper creates GeoTrackLocation, ProdutoValor and ServicoValor, each with a
 * composite primary key and a foreign key to an existing parent table. It then adds two indexes on
 * UsuarioDispositivo. The down helper drops the same objects.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpGeoTrackLocationAndValores(MigrationBuilder migrationBuilder)
        {
            // Each GeoTrack can hold many location ids, but each pair appears once. The GeoTrack
            // table must already exist. No onDelete is given, so the database blocks deleting a
            // GeoTrack that still has locations.
            migrationBuilder.CreateTable(
                name: "GeoTrackLocation",
                columns: table => new
                {
                    GeoTrackId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GeoTrackLocationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK__GeoTrack__6E04E0D79AFA10AA", x => new { x.GeoTrackId, x.GeoTrackLocationId });
                    table.ForeignKey(
                        name: "IGEOTRACKLOCATION1",
                        column: x => x.GeoTrackId,
                        principalTable: "GeoTrack",
                        principalColumn: "GeoTrackId");
                });

            // Stores a dated price history per product, with one row per product per moment.
            // Because datetime2(0) keeps whole seconds only, 10:00:00.2 and 10:00:00.3 for the
            // same product map to one key and the second insert fails.
            migrationBuilder.CreateTable(
                name: "ProdutoValor",
                columns: table => new
                {
                    ProdutoId = table.Column<int>(type: "int", nullable: false),
                    ProdutoValorData = table.Column<DateTime>(type: "datetime2(0)", nullable: false),
                    ProdutoValorVenda = table.Column<decimal>(type: "decimal(13,2)", nullable: false, defaultValue: 0m),
                    ProdutoValorCusto = table.Column<decimal>(type: "decimal(13,2)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK__ProdutoV__9BA93CDECE5B324C", x => new { x.ProdutoId, x.ProdutoValorData });
                    table.ForeignKey(
                        name: "IPRODUTOVALOR1",
                        column: x => x.ProdutoId,
                        principalTable: "Produto",
                        principalColumn: "ProdutoId");
                });

            // Has the same shape as ProdutoValor, but here the sale price may be null and has no
            // default.
            migrationBuilder.CreateTable(
                name: "ServicoValor",
                columns: table => new
                {
                    ServicoID = table.Column<int>(type: "int", nullable: false),
                    ServicoValorData = table.Column<DateTime>(type: "datetime2(0)", nullable: false),
                    ServicoValorVenda = table.Column<decimal>(type: "decimal(13,2)", nullable: true),
                    ServicoValorCusto = table.Column<decimal>(type: "decimal(13,2)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK__ServicoV__C3F21AAB0FD21D97", x => new { x.ServicoID, x.ServicoValorData });
                    table.ForeignKey(
                        name: "ISERVICOVALOR1",
                        column: x => x.ServicoID,
                        principalTable: "Servico",
                        principalColumn: "ServicoID");
                });

            // These are two separate non-unique indexes. They serve lookups by device uuid alone
            // or by user id alone.
            migrationBuilder.CreateIndex(
                name: "IUSUARIODISPOSITIVO2",
                table: "UsuarioDispositivo",
                column: "DispositivoUuid");

            migrationBuilder.CreateIndex(
                name: "IUSUARIODISPOSITIVO3",
                table: "UsuarioDispositivo",
                column: "UsuarioId");
        }

        /// <inheritdoc />
        private void DownGeoTrackLocationAndValores(MigrationBuilder migrationBuilder)
        {
            // None of the three tables references another, so they can be dropped in any order.
            // The parent tables are left in place.
            migrationBuilder.DropTable(
                name: "GeoTrackLocation");

            migrationBuilder.DropTable(
                name: "ProdutoValor");

            migrationBuilder.DropTable(
                name: "ServicoValor");

            // Only the indexes are removed. UsuarioDispositivo and its rows stay.
            migrationBuilder.DropIndex(
                name: "IUSUARIODISPOSITIVO2",
                table: "UsuarioDispositivo");

            migrationBuilder.DropIndex(
                name: "IUSUARIODISPOSITIVO3",
                table: "UsuarioDispositivo");
        }
    }
}
