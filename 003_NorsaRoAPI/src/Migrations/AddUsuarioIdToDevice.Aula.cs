/*
 * Adds, within the AddUsuarioIdToDevice migration, a step that creates the Aula table, keyed by
 * course, class group and lesson and linked to Materia and Turma by foreign keys. Because of those
 * keys, Materia and Turma must already exist when this step runs.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpAula(MigrationBuilder migrationBuilder)
        {
            // Creates the Aula table. A lesson must always reference a subject, a course
            // and a class group.
            migrationBuilder.CreateTable(
                name: "Aula",
                columns: table => new
                {
                    AulaID = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    MateriaId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CursoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TurmaID = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    // The key starts with CursoId and TurmaID, the pair that also forms the Turma
                    // key, so an AulaID only has to be unique within one course and class group.
                    table.PrimaryKey("PK__Aula__3C01DE7B4B7F461F", x => new { x.CursoId, x.TurmaID, x.AulaID });
                    table.ForeignKey(
                        name: "IAULA1",
                        column: x => x.MateriaId,
                        principalTable: "Materia",
                        principalColumn: "MateriaId",
                        onUpdate: ReferentialAction.NoAction,
                        onDelete: ReferentialAction.NoAction);
                    // Composite reference matching Turma's columns in order; with NoAction,
                    // deleting or re-keying a Turma row that lessons still reference is rejected,
                    // not cascaded.
                    table.ForeignKey(
                        name: "IAULA2",
                        columns: x => new { x.CursoId, x.TurmaID },
                        principalTable: "Turma",
                        principalColumns: new[] { "CursoId", "TurmaID" },
                        onUpdate: ReferentialAction.NoAction,
                        onDelete: ReferentialAction.NoAction);
                });
        }
    }
}
