/*
 * An Entity Framework Core migration for PostgreSQL, declared as a partial class, in which Up and
 * Down mostly line up calls to helper steps in a fixed order, and Down also removes tables
 * directly. Up makes fifteen helper calls. Down first undoes keys and indexes, runs five more
 * helper undo steps, drops tables one by one, and ends with DownPlanejamento. The order matters in
 * both directions because PostgreSQL checks references as each statement runs. It refuses to
 * create a table that points at a missing table, or to drop one that another table still
 * references.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddUsuarioIdToDevice : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keys and indexes are replaced first, then the tables are created with referenced
            // tables ahead of the tables that point to them, and the added keys come last.
            UpKeysAndIndexes(migrationBuilder);
            // Each call only appends operations to migrationBuilder, and nothing touches the
            // database until EF Core executes the collected list in the order it was built. The
            // order of these calls is therefore the order in which the schema changes are applied.
            UpDevicePrimaryKeys(migrationBuilder);
            // Conta is set up ahead of ContaCredito and ContaSaldoHistorico. Keep that order if
            // new steps are inserted between them.
            UpConta(migrationBuilder);
            UpContaCredito(migrationBuilder);
            UpContaSaldoHistorico(migrationBuilder);
            UpGeoTrackLocationAndValores(migrationBuilder);
            // UpAula comes four steps before UpAulaAluno, and UpTurmaArquivo comes before
            // UpTurmaProfissional. A new step that refers to one of these tables belongs after the
            // step that sets that table up.
            UpAula(migrationBuilder);
            UpTurmaArquivo(migrationBuilder);
            UpEmailEnviadoDestinatario(migrationBuilder);
            UpCursoProfissionalAndPlanejamentoResultadoMes(migrationBuilder);
            UpAulaAluno(migrationBuilder);
            UpTurmaProfissional(migrationBuilder);
            UpChecklistItemPorReserva(migrationBuilder);
            UpReservaCusto(migrationBuilder);
            // Any new step that only adds keys should go after this call, so every table it names
            // already exists when the key is created.
            UpProprietarioPropCustoKeys(migrationBuilder);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Keys and indexes are undone before any table is dropped. The drops below are then
            // checked only against the references still present after this step.
            DownKeysAndIndexes(migrationBuilder);
            DownChecklistItemPorReserva(migrationBuilder);
            DownCursoProfissionalAndPlanejamentoResultadoMes(migrationBuilder);
            DownGeoTrackLocationAndValores(migrationBuilder);
            DownDevicePrimaryKeys(migrationBuilder);
            // DownConta runs before the Conta table, ContaCredito and ContaSaldoHistorico are
            // dropped further down.
            DownConta(migrationBuilder);

            // Drops run broadly from detail tables such as Aulaaluno, ContaCredito and
            // TurmaArquivo toward their bases Aula, Conta and Turma. If a table still referenced
            // by a foreign key were dropped first, PostgreSQL would reject the statement and the
            // rollback would stop there.
            migrationBuilder.DropTable(
                name: "Atendimento");

            migrationBuilder.DropTable(
                name: "Aulaaluno");

            migrationBuilder.DropTable(
                name: "AulaAulaSala");

            migrationBuilder.DropTable(
                name: "AulaProfissional");

            migrationBuilder.DropTable(
                name: "Autenticacao");

            migrationBuilder.DropTable(
                name: "Aviso");

            migrationBuilder.DropTable(
                name: "BancoImportacao");

            migrationBuilder.DropTable(
                name: "BillUsuario");

            migrationBuilder.DropTable(
                name: "BillValor");

            migrationBuilder.DropTable(
                name: "CategoriaBase");

            migrationBuilder.DropTable(
                name: "CategoriaIndex");

            migrationBuilder.DropTable(
                name: "CategorizacaoRegra");

            migrationBuilder.DropTable(
                name: "ChatMensagem");

            migrationBuilder.DropTable(
                name: "Checklist");

            migrationBuilder.DropTable(
                name: "Comodo");

            migrationBuilder.DropTable(
                name: "ContaCredito");

            migrationBuilder.DropTable(
                name: "ContaSaldoHistorico");

            migrationBuilder.DropTable(
                name: "Conteudo");

            migrationBuilder.DropTable(
                name: "DespesaFiixa");

            // Device is dropped here, after DownDevicePrimaryKeys has already run at the top of
            // this method.
            migrationBuilder.DropTable(
                name: "Device");

            migrationBuilder.DropTable(
                name: "deviceUsuario");

            migrationBuilder.DropTable(
                name: "EmailEnviadoAnexo");

            migrationBuilder.DropTable(
                name: "EmailEnviadoDestinatarioMensag");

            migrationBuilder.DropTable(
                name: "Estatisticas");

            migrationBuilder.DropTable(
                name: "FaleConosco");

            migrationBuilder.DropTable(
                name: "filtro");

            migrationBuilder.DropTable(
                name: "GeoTrackLocation");

            migrationBuilder.DropTable(
                name: "GXA0002");

            migrationBuilder.DropTable(
                name: "GXDEVICERESULT");

            migrationBuilder.DropTable(
                name: "GXPARAMETERS");

            migrationBuilder.DropTable(
                name: "GXRESULTROWS");

            migrationBuilder.DropTable(
                name: "Log");

            migrationBuilder.DropTable(
                name: "Log_Handler");

            migrationBuilder.DropTable(
                name: "Mesano");

            migrationBuilder.DropTable(
                name: "MovDuplicadas");

            migrationBuilder.DropTable(
                name: "NotificacaoLog");

            migrationBuilder.DropTable(
                name: "OfxTransaction");

            migrationBuilder.DropTable(
                name: "PagamentoProfissional");

            migrationBuilder.DropTable(
                name: "Parametro");

            migrationBuilder.DropTable(
                name: "Parceiros");

            migrationBuilder.DropTable(
                name: "PlanejamentoREsultadoMes");

            migrationBuilder.DropTable(
                name: "PlanejamentoSubCategoria");

            migrationBuilder.DropTable(
                name: "ProdutoValor");

            migrationBuilder.DropTable(
                name: "ProfissionalEspecialidade");

            migrationBuilder.DropTable(
                name: "PropriedadeCusto");

            migrationBuilder.DropTable(
                name: "PropriedadeFoto");

            migrationBuilder.DropTable(
                name: "ReservaCusto");

            migrationBuilder.DropTable(
                name: "ServicoValor");

            migrationBuilder.DropTable(
                name: "SolicitacaoArquivo");

            migrationBuilder.DropTable(
                name: "Template");

            migrationBuilder.DropTable(
                name: "TurmaAlunoComentario");

            migrationBuilder.DropTable(
                name: "TurmaArquivo");

            migrationBuilder.DropTable(
                name: "UserCustomizations");

            migrationBuilder.DropTable(
                name: "UsuarioLog");

            migrationBuilder.DropTable(
                name: "Usuarionotificacao");

            migrationBuilder.DropTable(
                name: "Venda");

            migrationBuilder.DropTable(
                name: "VendaParcela");

            migrationBuilder.DropTable(
                name: "WebhookTeste");

            // From here on, the drops reach tables whose dependents were removed above. For
            // example, Aula comes only after Aulaaluno, AulaAulaSala and AulaProfissional are
            // gone.
            migrationBuilder.DropTable(
                name: "Aula");

            migrationBuilder.DropTable(
                name: "Bill");

            migrationBuilder.DropTable(
                name: "Chat");

            migrationBuilder.DropTable(
                name: "ComodoItem");

            migrationBuilder.DropTable(
                name: "ContaSaldo");

            migrationBuilder.DropTable(
                name: "Movimentacao");

            migrationBuilder.DropTable(
                name: "EmailEnviadoDestinatario");

            migrationBuilder.DropTable(
                name: "GeoTrack");

            migrationBuilder.DropTable(
                name: "OfxImport");

            migrationBuilder.DropTable(
                name: "TurmaProfissional");

            migrationBuilder.DropTable(
                name: "PlanejamentoCategoria");

            migrationBuilder.DropTable(
                name: "Reserva");

            migrationBuilder.DropTable(
                name: "ProdutoUsuario");

            migrationBuilder.DropTable(
                name: "ServicoUsuario");

            migrationBuilder.DropTable(
                name: "TurmaAluno");

            migrationBuilder.DropTable(
                name: "CursoArquivo");

            migrationBuilder.DropTable(
                name: "notificacao");

            migrationBuilder.DropTable(
                name: "Venda1");

            migrationBuilder.DropTable(
                name: "Materia");

            migrationBuilder.DropTable(
                name: "SolicitacaoProfissionais");

            migrationBuilder.DropTable(
                name: "Subcategoria");

            // Conta is dropped only after ContaCredito, ContaSaldoHistorico and ContaSaldo, which
            // are all removed earlier in this method.
            migrationBuilder.DropTable(
                name: "Conta");

            migrationBuilder.DropTable(
                name: "EmailEnviado");

            migrationBuilder.DropTable(
                name: "CursoProfissional");

            migrationBuilder.DropTable(
                name: "Planejamento");

            migrationBuilder.DropTable(
                name: "Propriedade");

            migrationBuilder.DropTable(
                name: "Produto");

            migrationBuilder.DropTable(
                name: "Servico");

            migrationBuilder.DropTable(
                name: "Turma");

            migrationBuilder.DropTable(
                name: "Arquivo");

            migrationBuilder.DropTable(
                name: "Solicitacao");

            migrationBuilder.DropTable(
                name: "Categoria");

            migrationBuilder.DropTable(
                name: "Banco");

            migrationBuilder.DropTable(
                name: "Profissional");

            migrationBuilder.DropTable(
                name: "Curso");

            migrationBuilder.DropTable(
                name: "Especialidade");

            migrationBuilder.DropTable(
                name: "Aluno");

            // Usuario is the last table dropped. BillUsuario, deviceUsuario, UsuarioLog,
            // ProdutoUsuario and ServicoUsuario have all been removed before it.
            migrationBuilder.DropTable(
                name: "Usuario");

            // DownPlanejamento is appended after every DropTable, including the one for
            // Planejamento, so whatever operations it adds run last in the rollback.
            DownPlanejamento(migrationBuilder);
        }
    }
}
