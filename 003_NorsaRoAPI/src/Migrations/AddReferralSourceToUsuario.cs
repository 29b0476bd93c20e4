/*
 * Reverses a schema change through Entity Framework Core's migration API. Down drops 22 tables,
 * then removes columns from tables that stay, including Usuario, Conta, Movimentacao, Subcategoria
 * and Banco. Last, it sets four columns back to earlier SQL types. The steps run in the order
 * written when the database is migrated back to a point before this migration. Each dropped table
 * or column takes its stored data with it.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace NorsaRo.API.Migrations
{
    /// <inheritdoc />
    public partial class AddReferralSourceToUsuario : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nenhuma parte desta migração traz as operações de Up; só o Down foi preservado.
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every row in these tables is deleted along with them, so rolling back past this
            // migration loses that data. Where one table holds a foreign key to another, the
            // referencing table must be dropped first, because a table cannot be dropped while a
            // constraint still points at it.
            migrationBuilder.DropTable(
                name: "AppReviewPromptLog");

            migrationBuilder.DropTable(
                name: "AppSessionLog");

            migrationBuilder.DropTable(
                name: "CarneLeoDeducaoVinculo");

            migrationBuilder.DropTable(
                name: "CarneLeoMensal");

            migrationBuilder.DropTable(
                name: "InvestimentoIOFTabela");

            migrationBuilder.DropTable(
                name: "InvestimentoProdutoRegra");

            migrationBuilder.DropTable(
                name: "InvestimentoSimulacao");

            migrationBuilder.DropTable(
                name: "InvestimentoTaxaReferencia");

            migrationBuilder.DropTable(
                name: "IRPFRedutorMensal");

            migrationBuilder.DropTable(
                name: "IRPFTabelaProgressiva");

            migrationBuilder.DropTable(
                name: "MetaDeposito");

            migrationBuilder.DropTable(
                name: "NovidadeVisualizacao");

            migrationBuilder.DropTable(
                name: "PluggyCategory");

            migrationBuilder.DropTable(
                name: "PluggyCategoryMapping");

            migrationBuilder.DropTable(
                name: "PluggyTransaction");

            migrationBuilder.DropTable(
                name: "PluggyUsageLog");

            migrationBuilder.DropTable(
                name: "RelatorioMensal");

            migrationBuilder.DropTable(
                name: "SubcategoriaBase");

            // Meta, NovidadeAnuncio, PluggyAccountMapping and PluggyConnection come after
            // MetaDeposito, NovidadeVisualizacao and the other Pluggy tables. Keeping them last
            // means any foreign keys pointing at them have already gone with the tables that held
            // them.
            migrationBuilder.DropTable(
                name: "Meta");

            migrationBuilder.DropTable(
                name: "NovidadeAnuncio");

            migrationBuilder.DropTable(
                name: "PluggyAccountMapping");

            migrationBuilder.DropTable(
                name: "PluggyConnection");

            // From here on, each step removes one column from a table that is kept. The rows
            // survive, but the values stored in that column are discarded.
            migrationBuilder.DropColumn(
                name: "DashboardPreferences",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "DriverPreferences",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "ReferralSource",
                table: "Usuario");

            migrationBuilder.DropColumn(
                name: "PluggyCategoryId",
                table: "Subcategoria");

            migrationBuilder.DropColumn(
                name: "TributavelPF",
                table: "Subcategoria");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "PlanejamentoSubCategoria");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "PlanejamentoSubCategoria");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "PlanejamentoCategoria");

            migrationBuilder.DropColumn(
                name: "UpdatedAt",
                table: "PlanejamentoCategoria");

            // This column is dropped before the type changes on other Movimentacao columns below.
            // Each step is a separate statement, so the order within the table does not depend on
            // them.
            migrationBuilder.DropColumn(
                name: "MovimentacaoOrigemTemplateId",
                table: "Movimentacao");

            migrationBuilder.DropColumn(
                name: "InvestimentoDataInicio",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "InvestimentoIndexador",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "InvestimentoIsentoIR",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "InvestimentoLiquidez",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "InvestimentoProduto",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "InvestimentoTaxaPct",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "InvestimentoTaxaPre",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "InvestimentoVencimento",
                table: "Conta");

            migrationBuilder.DropColumn(
                name: "SyncId",
                table: "CategorizacaoRegra");

            migrationBuilder.DropColumn(
                name: "PluggyCategoryId",
                table: "CategoriaBase");

            migrationBuilder.DropColumn(
                name: "PluggyCategoryId",
                table: "Categoria");

            migrationBuilder.DropColumn(
                name: "AiPrompt",
                table: "BancoImportacao");

            migrationBuilder.DropColumn(
                name: "CsvSignConvention",
                table: "BancoImportacao");

            migrationBuilder.DropColumn(
                name: "BancoCNPJ",
                table: "Banco");

            migrationBuilder.DropColumn(
                name: "PluggyConnectorId",
                table: "Banco");

            // Narrowing decimal(10,0) to smallint only succeeds if every stored value lies in
            // -32768..32767. A row holding 40000 would make the conversion fail and stop the
            // rollback. Fractions cannot occur because the old scale is 0.
            migrationBuilder.AlterColumn<short>(
                name: "movimentacaoOrigemId",
                table: "Movimentacao",
                type: "smallint",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,0)");

            // This is the same narrowing as above, with the same -32768..32767 limit applying to
            // every row.
            migrationBuilder.AlterColumn<short>(
                name: "MovimentacaoTrfContaOrigemId",
                table: "Movimentacao",
                type: "smallint",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,0)");

            // Going from money to decimal(18,2) keeps two decimal places instead of four, so a
            // stored 12.3456 cannot stay exact. The integer part still fits, since decimal(18,2)
            // allows 16 integer digits.
            migrationBuilder.AlterColumn<decimal>(
                name: "AlertaSaldoBaixoValor",
                table: "ConfiguracaoAlerta",
                type: "decimal(18,2)",
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "money");

            // This change widens decimal(10,0) to decimal(18,2). Every integer of up to 10 digits
            // fits, so 1234567890 becomes 1234567890.00. The column is nullable on both sides, so
            // null rows are kept as they are.
            migrationBuilder.AlterColumn<decimal>(
                name: "MovimentacaoId",
                table: "AlertaUsuario",
                type: "decimal(18,2)",
                nullable: true,
                oldClrType: typeof(decimal),
                oldType: "decimal(10,0)",
                oldNullable: true);
        }
    }
}
