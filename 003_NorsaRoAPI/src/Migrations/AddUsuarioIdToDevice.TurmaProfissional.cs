/*
 * Creates the TurmaProfissional table, which joins a Turma and a professional within one course,
 * with a three-column primary key and two composite foreign keys.
 */
global using System;
global using System.Collections.Generic;
global using Microsoft.EntityFrameworkCore.Migrations;

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        private void UpTurmaProfissional(MigrationBuilder migrationBuilder)
        {
            // All three columns are non-nullable ints because each one is part of the primary key.
            migrationBuilder.CreateTable(
                name: "TurmaProfissional",
                columns: table => new
                {
                    TurmaID = table.Column<int>(type: "int", nullable: false),
                    CursoId = table.Column<int>(type: "int", nullable: false),
                    ProfissionalId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The key spans all three columns, so a given TurmaID and CursoId pair can
                    // list each ProfissionalId only once.
                    table.PrimaryKey("PK__TurmaPro__719CF163466A1BF9", x => new { x.TurmaID, x.CursoId, x.ProfissionalId });
                    // A professional can only be attached here if CursoProfissional already pairs
                    // them with the same CursoId.
                    table.ForeignKey(
                        name: "ITURMAPROFISSIONAL1",
                        columns: x => new { x.CursoId, x.ProfissionalId },
                        principalTable: "CursoProfissional",
                        principalColumns: new[] { "CursoId", "ProfissionalId" });
                    // This key shares CursoId with the first one, so the Turma row and the
                    // CursoProfissional row must belong to the same course.
                    table.ForeignKey(
                        name: "ITURMAPROFISSIONAL2",
                        columns: x => new { x.CursoId, x.TurmaID },
                        principalTable: "Turma",
                        principalColumns: new[] { "CursoId", "TurmaID" });
                });
        }
    }
}
