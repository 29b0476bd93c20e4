/*
 * Recreates the Planejamento table through the migration builder, with four required int columns
 * that together form the primary key and two composite foreign keys reaching Subcategoria and
 * PlanejamentoCategoria.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void DownPlanejamento(MigrationBuilder migrationBuilder)
        {
            // Subcategoria and PlanejamentoCategoria must already exist when this runs, since both
            // foreign keys are created with the table.
            migrationBuilder.CreateTable(
                name: "Planejamento",
                columns: table => new
                {
                    UsuarioID = table.Column<int>(type: "int", nullable: false),
                    PlanejamentoID = table.Column<int>(type: "int", nullable: false),
                    CategoriaID = table.Column<int>(type: "int", nullable: false),
                    SubcategoriaID = table.Column<int>(type: "int", nullable: false),
                },
                constraints: table =>
                {
                    // Uniqueness needs all four ids, so one plan can hold many category and
                    // subcategory pairs per user.
                    table.PrimaryKey("PK__Planejam__594C6722FD48A681", x => new { x.UsuarioID, x.PlanejamentoID, x.CategoriaID, x.SubcategoriaID });
                    // Columns pair with the principal columns by position, so the order of the two
                    // lists must match.
                    table.ForeignKey(
                        name: "IPLANEJAMENTOSUBCATEGORIA1",
                        columns: x => new { x.UsuarioID, x.CategoriaID, x.SubcategoriaID },
                        principalTable: "Subcategoria",
                        principalColumns: new[] { "UsuarioId", "CategoriaID", "SubcategoriaID" });
                    // No onDelete is passed, so deleting a referenced PlanejamentoCategoria row
                    // does not cascade here.
                    table.ForeignKey(
                        name: "IPLANEJAMENTOSUBCATEGORIA2",
                        columns: x => new { x.UsuarioID, x.PlanejamentoID, x.CategoriaID },
                        principalTable: "PlanejamentoCategoria",
                        principalColumns: new[] { "UsuarioID", "PlanejamentoID", "CategoriaID" });
                });
        }
    }
}
