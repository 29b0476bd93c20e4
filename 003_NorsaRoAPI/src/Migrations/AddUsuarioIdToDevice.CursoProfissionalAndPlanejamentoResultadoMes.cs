/*
 * Adds two tables and changes one seeded text, then reverses all three. The Up helper creates a
 * join table pairing Curso and Profissional rows, creates a monthly results table tied to
 * Planejamento, and rewrites the description of Dependente row 1. The Down helper drops both
 * tables and writes the earlier description back. Curso, Profissional and Planejamento must
 * already exist before the Up helper runs, because the new foreign keys point at them.
 */
using System;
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
        private void UpCursoProfissionalAndPlanejamentoResultadoMes(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "CursoProfissional",
                columns: table => new
                {
                    CursoId = table.Column<int>(type: "int", nullable: false),
                    ProfissionalId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets each course–professional pair appear only once, so
                    // inserting a duplicate pair fails.
                    table.PrimaryKey("PK__CursoPro__B276207D9F84ADBC", x => new { x.CursoId, x.ProfissionalId });
                    // No onDelete is given, so the builder's default of NoAction applies, and
                    // deleting a Profissional that is still linked here is rejected.
                    table.ForeignKey(
                        name: "ICURSOPROFISSIONAL1",
                        column: x => x.ProfissionalId,
                        principalTable: "Profissional",
                        principalColumn: "ProfissionalId");
                    // Like the key above, this blocks deleting a Curso while rows here still
                    // reference it.
                    table.ForeignKey(
                        name: "ICURSOPROFISSIONAL2",
                        column: x => x.CursoId,
                        principalTable: "Curso",
                        principalColumn: "CursoId");
                });

            migrationBuilder.CreateTable(
                name: "PlanejamentoResultadoMes",
                columns: table => new
                {
                    UsuarioId = table.Column<int>(type: "int", nullable: false),
                    PlanejamentoID = table.Column<int>(type: "int", nullable: false),
                    PlanejamentoMesano = table.Column<DateTime>(type: "date", nullable: false),
                    MetaDiasUteis = table.Column<int>(type: "int", nullable: false),
                    MetaTurmasComDesconto2 = table.Column<int>(type: "int", nullable: false),
                    MetaTurmasComDesconto1 = table.Column<int>(type: "int", nullable: false),
                    MetaClassificacoesProfessor = table.Column<int>(type: "int", nullable: false),
                    MetaIndicacoesNoMes = table.Column<int>(type: "int", nullable: false),
                    MetaInadimplencia = table.Column<int>(type: "int", nullable: false),
                    MetaCursosConcluidos = table.Column<int>(type: "int", nullable: false),
                    MetaCombosVendidos = table.Column<int>(type: "int", nullable: false),
                    MetaCnhOpcaoRecebida = table.Column<int>(type: "int", nullable: false),
                    MediaSemanasPorTurma = table.Column<int>(type: "int", nullable: false),
                    MediaNovosAlunosPorDia = table.Column<int>(type: "int", nullable: false),
                    MediaConcluidosPorDiaUtil = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Because the "date" column is part of the key, one user and plan can have
                    // many rows, one per distinct date.
                    table.PrimaryKey("PK__Planejam__A28B7F99A3111A4F", x => new { x.UsuarioId, x.PlanejamentoID, x.PlanejamentoMesano });
                    // This two-column key must match Planejamento's key columns in the same order,
                    // and it stops results being stored for a plan that does not exist.
                    table.ForeignKey(
                        name: "IPLANEJAMENTORESULTADOMES1",
                        columns: x => new { x.UsuarioId, x.PlanejamentoID },
                        principalTable: "Planejamento",
                        principalColumns: new[] { "UsuarioId", "PlanejamentoID" });
                });

            // This rewrites only the description of the row whose DependenteTipoId is 1; the Down
            // helper restores the old text.
            migrationBuilder.UpdateData(
                table: "Dependente",
                keyColumn: "DependenteTipoId",
                keyValue: 1,
                column: "DependenteTipoDescricao",
                value: "Cônjugue");
        }

        /// <inheritdoc />
        private void DownCursoProfissionalAndPlanejamentoResultadoMes(MigrationBuilder migrationBuilder)
        {
            // Neither dropped table references the other, so these two drops can run in either
            // order, and their rows are lost.
            migrationBuilder.DropTable(
                name: "CursoProfissional");

            migrationBuilder.DropTable(
                name: "PlanejamentoResultadoMes");

            // This writes back the exact text that the Up helper replaced.
            migrationBuilder.UpdateData(
                table: "Dependente",
                keyColumn: "DependenteTipoId",
                keyValue: 1,
                column: "DependenteTipoDescricao",
                value: "Conjugue");
        }
    }
}
