/*
 * Creates the Aulaaluno table, which ties each AlunoId to an AulaID within one CursoId and
 * TurmaID, as part of the AddUsuarioIdToDevice migration. The helper is private, so it runs only
 * when another member of this partial class calls it, and that call must come after TurmaAluno and
 * Aula exist, since both foreign keys point at them.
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
        private void UpAulaAluno(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Aulaaluno",
                columns: table => new
                {
                    CursoId = table.Column<int>(type: "int", nullable: false),
                    TurmaID = table.Column<int>(type: "int", nullable: false),
                    AulaID = table.Column<int>(type: "int", nullable: false),
                    AlunoId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The key spans all four columns, so the same student can be stored only once
                    // per lesson.
                    table.PrimaryKey("PK__Aulaalun__E4EDC71CD181B2CF", x => new { x.CursoId, x.TurmaID, x.AulaID, x.AlunoId });
                    // A row is accepted only if TurmaAluno has a row with the same CursoId,
                    // TurmaID and AlunoId, matched in the listed order.
                    table.ForeignKey(
                        name: "IAULAALUNO1",
                        columns: x => new { x.CursoId, x.TurmaID, x.AlunoId },
                        principalTable: "TurmaAluno",
                        principalColumns: new[] { "CursoId", "TurmaID", "AlunoId" });
                    // Both keys share CursoId and TurmaID, so the lesson and the student's
                    // TurmaAluno row must belong to the same course and group.
                    table.ForeignKey(
                        name: "IAULAALUNO2",
                        columns: x => new { x.CursoId, x.TurmaID, x.AulaID },
                        principalTable: "Aula",
                        principalColumns: new[] { "CursoId", "TurmaID", "AulaID" });
                });
        }
    }
}
