/*
 * Walks the spreadsheet migration through its services in order. The reader samples the file, the
 * analyzer maps its columns into a plan, staging writes the rows for a saved job, the dry run
 * checks them against the user's data, and commit writes entries and then undoes them. The dry run
 * runs twice on the same staged job: once on an empty account list, and again after the account
 * and a matching purchase exist. A separate test checks that an account column alone is never
 * taken as the category.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Migracao;

namespace NorsaRo.Tests.Api.Services;

/// <summary>Spreadsheet import: analyse the file, stage its rows, dry-run them against the user's data, commit and undo.</summary>
public class MigracaoServicesTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MigracaoServicesTests(ApiFactory api) => _api = api;

    /// <summary>
    /// A header, two valid rows and a row whose date is "sem data"; only the first two can be
    /// valid.
    /// </summary>
    private const string Planilha =
        "Data;Descrição;Valor;Categoria;Subcategoria;Conta\n" +
        "05/01/2025;Supermercado Bom Preço;-150,00;Mercado;Hortifruti;Conta Principal\n" +
        "10/01/2025;Salário;3000,00;Salário;Empresa;Conta Principal\n" +
        "sem data;Linha quebrada;10,00;Mercado;;Conta Principal\n";

    [Fact]
    public void Coluna_de_conta_sem_coluna_de_categoria_nao_vira_categoria()
    {
        const string planilha = "Data;Descrição;Valor;Conta\n05/01/2025;Padaria;-15,00;Nubank\n06/01/2025;Mercado;-150,00;Itaú\n" +
            "07/01/2025;Salário;3000,00;Nubank\n08/01/2025;Farmácia;-30,00;Itaú\n";
        using var scope = _api.Services.CreateScope();
        var abas = scope.ServiceProvider.GetRequiredService<ISpreadsheetReader>().LerAmostra(new MemoryStream(Encoding.UTF8.GetBytes(planilha)), ".csv");

        var colunas = scope.ServiceProvider.GetRequiredService<IPlanoImportacaoAnalyzer>().Analisar(abas, "csv").Colunas;

        // Conta is the fourth column, index 3 counting from zero.
        Assert.Equal(3, colunas.Conta);
        // With no category column, the account column is not reused as the category.
        Assert.Null(colunas.Categoria);
    }

    [Fact]
    public async Task Planilha_estagiada_passa_no_dry_run_e_o_commit_grava_e_desfaz()
    {
        await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        var bytes = Encoding.UTF8.GetBytes(Planilha);

        using var scope = _api.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<AlvaVanContext>();
        var abas = sp.GetRequiredService<ISpreadsheetReader>().LerAmostra(new MemoryStream(bytes), ".csv");
        var plano = sp.GetRequiredService<IPlanoImportacaoAnalyzer>().Analisar(abas, "csv");
        // Fresh GUIDs give each run's job its own file hash and key. The job is saved first so the
        // staged rows can point to its MigracaoImportacaoId.
        var job = new MigracaoImportacao
        {
            UsuarioId = uid, NomeArquivo = "minha.csv", Extensao = ".csv", TamanhoBytes = bytes.Length, ArquivoConteudo = bytes,
            ArquivoHash = Guid.NewGuid().ToString("N"), IdempotencyKey = Guid.NewGuid().ToString("N"), Status = MigracaoStatus.Mapped,
            CriadoEm = DateTime.UtcNow, AtualizadoEm = DateTime.UtcNow,
        };
        db.MigracaoImportacoes.Add(job);
        await db.SaveChangesAsync();

        await sp.GetRequiredService<IMigracaoStagingService>().EstagiarAsync(job, plano);
        var dryRun = sp.GetRequiredService<IMigracaoDryRunService>();
        var primeiro = await dryRun.ExecutarAsync(job, plano);

        Assert.Equal(MigracaoStatus.DryRunOk, primeiro.Status);
        // Two valid rows, receitas 3000 and despesas 150 (reported as a positive figure). One
        // account, Conta Principal, would have to be created.
        Assert.Equal(2, primeiro.LinhasValidas);
        Assert.Equal(3000m, primeiro.TotalReceitas);
        Assert.Equal(150m, primeiro.TotalDespesas);
        Assert.Equal(1, primeiro.ContasACriar);

        // The account now exists and the purchase was already entered: the dry run links the
        // rows to the account and flags the purchase as a duplicate.
        var conta = await _api.ContaAsync(uid, "Conta Principal");
        // Same date, amount, description and account as the staged purchase, with the hash built
        // from those same values, so the dry run can see the row as already entered.
        db.Movimentacaos.Add(new Movimentacao
        {
            UsuarioId = uid, MovimentacaoId = 9001, ContaId = conta, MovimentacaoData = new DateTime(2025, 1, 5),
            MovimentacaoDesc = "Supermercado Bom Preço", MovimentacaoValor = -150m,
            TransactionHash = TransactionHashHelper.Generate(new DateTime(2025, 1, 5), -150m, "Supermercado Bom Preço", conta),
        });
        await db.SaveChangesAsync();

        var segundo = await dryRun.ExecutarAsync(job, plano);

        Assert.Equal(0, segundo.ContasACriar);
        // The account now exists, so none is to be created; the purchase is a duplicate, which
        // leaves only the salary valid.
        Assert.Equal(1, segundo.LinhasValidas);
        Assert.Equal(1, segundo.LinhasDuplicadas);
        // Only rows with a date are checked, which leaves out the "sem data" row.
        var linhas = await db.MigracaoLinhas.AsNoTracking().Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.Data != null).ToListAsync();
        Assert.All(linhas, l => Assert.Equal(conta, l.ContaId));

        // Commit writes only the valid row (the salary, in its category and subcategory); undo
        // removes exactly what it wrote.
        var commit = sp.GetRequiredService<IMigracaoCommitService>();
        var gravado = await commit.CommitarAsync(job, plano);
        Assert.Equal(1, gravado.MovimentacoesCriadas);
        var salario = await db.Movimentacaos.AsNoTracking().SingleAsync(m => m.UsuarioId == uid && m.MovimentacaoValor == 3000m && !m.IsDeleted);
        Assert.Equal(conta, salario.ContaId);
        Assert.NotNull(salario.CategoriaId);
        Assert.NotNull(salario.SubcategoriaId);

        var desfeito = await commit.DesfazerAsync(job);
        // The undo is saved through this scope's context before the database is queried again.
        await db.SaveChangesAsync();
        Assert.Equal(1, desfeito.MovimentacoesRemovidas);
        // The check filters on !IsDeleted, so a row that was only marked deleted also counts as
        // removed.
        Assert.False(await db.Movimentacaos.AnyAsync(m => m.UsuarioId == uid && m.MovimentacaoValor == 3000m && !m.IsDeleted));
    }
}
