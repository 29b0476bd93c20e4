/*
 * Creates the TurmaArquivo table in a private step of the migration, keyed by CursoId, TurmaID and
 * ArquivoId together. Both foreign keys use CursoId, so each row must match a CursoArquivo row and
 * a Turma row with the same CursoId.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpTurmaArquivo(MigrationBuilder migrationBuilder)
        {
            
            migrationBuilder.CreateTable(
                name: "TurmaArquivo",
                columns: table => new
                {
                    CursoId = table.Column<int>(type: "int", nullable: false),
                    TurmaID = table.Column<int>(type: "int", nullable: false),
                    ArquivoId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key stops the same ArquivoId being linked twice to one CursoId
                    // and TurmaID pair.
                    table.PrimaryKey("PK__TurmaArq__C2AC3E224AC4192C", x => new { x.CursoId, x.TurmaID, x.ArquivoId });
                    // With NoAction, the database refuses to delete a CursoArquivo row while rows
                    // here still reference it, instead of cascading the delete.
                    table.ForeignKey(
                        name: "ITURMAARQUIVO1",
                        columns: x => new { x.CursoId, x.ArquivoId },
                        principalTable: "CursoArquivo",
                        principalColumns: new[] { "CursoId", "ArquivoId" },
                        onDelete: ReferentialAction.NoAction);
                    // The same NoAction rule protects referenced Turma rows.
                    table.ForeignKey(
                        name: "ITURMAARQUIVO2",
                        columns: x => new { x.CursoId, x.TurmaID },
                        principalTable: "Turma",
                        principalColumns: new[] { "CursoId", "TurmaID" },
                        onDelete: ReferentialAction.NoAction);
                });
        }
    }
}
