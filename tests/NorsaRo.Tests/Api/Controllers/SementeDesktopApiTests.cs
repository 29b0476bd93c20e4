/*
 * Runs the Desktop edition on the seeded database and checks values that come from the seed: the
 * CDI rate and product rules used by Comparar, the Carnê-Leão monthly summary with linked
 * deductions and the progressive table, IRPF year-end balances, and a seeded subcategory row.
 * Every test gets its client from PerfilAsync. That client sends the local token on the signin
 * call and then carries the bearer token that signin returns.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

/// <summary>The Desktop edition on the database made from the seed (reference.db), with the local profile signed in.</summary>
public class SementeDesktopApiTests : IClassFixture<DesktopApiFactory>
{
    private readonly DesktopApiFactory _api;
    public SementeDesktopApiTests(DesktopApiFactory api) => _api = api;

    /// <summary>The local profile's client: the desktop shell's token plus the JWT of profile/signin.</summary>
    private async Task<HttpClient> PerfilAsync()
    {
        var c = _api.CreateClient();
        // The local token is set before the signin post, so that request carries it too.
        c.DefaultRequestHeaders.Add("X-MZ-Local", DesktopApiFactory.LocalToken);
        var login = await (await c.PostAsync("/api/Desktop/profile/signin", null)).ReadJsonAsync();
        // The JWT from signin becomes the default Authorization header, so every later request
        // from this client runs as the local profile.
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
        return c;
    }

    [Fact]
    public async Task Simulacao_usa_o_CDI_e_as_regras_do_semente_e_a_LCA_nao_paga_IR()
    {
        var c = await PerfilAsync();
        var taxas = await (await c.GetAsync("/api/Investimentos/TaxasReferencia")).ReadJsonAsync();
        // The CDI annual rate is read from the seed's reference rates, so the bounds below follow
        // whatever rate the seed holds.
        var cdi = taxas.EnumerateArray().Single(t => t.GetProperty("taxaIndexador").GetString() == "CDI").GetProperty("taxaAnual").GetDecimal();
        var regras = await (await c.GetAsync("/api/Investimentos/ProdutoRegras")).ReadJsonAsync();
        // LCA must be ISENTO in the seeded rules, which is why its net final value must equal its
        // gross one below.
        Assert.Equal("ISENTO", regras.EnumerateArray().Single(r => r.GetProperty("produtoCodigo").GetString() == "LCA").GetProperty("irTipo").GetString());

        // Both proposals start from 1000 over 12 months: index 0 is CDB at 110% of CDI and index 1
        // is LCA at 90%. Proposals are separated by "|" and their fields by ":".
        var cmp = await (await c.GetAsync("/api/Investimentos/Comparar?inicial=1000&meses=12&props=CDB:CDI:110|LCA:CDI:90")).ReadJsonAsync();
        var r = cmp.GetProperty("resultados").EnumerateArray().ToList();
        // Dividing the LCA's gain by 0.9 gives the gain at 100% of CDI on 1000, which is about 10
        // times a yearly rate given in percent. The 9.95 to 10.05 window leaves 0.5% either side.
        decimal Bruto(int i) => r[i].GetProperty("valorFinalBruto").GetDecimal();
        // A year of the seed's CDI (every day of every month counted), 110% and 90% of it; the CDB pays 17.5% (361-720 days), the LCA nothing.
        Assert.InRange((Bruto(1) - 1000m) / 0.9m, 9.95m * cdi, 10.05m * cdi);
        // The two gains must keep the 110:90 ratio to three decimals, so both proposals grow on
        // the same CDI path.
        Assert.Equal(110m / 90m, (Bruto(0) - 1000m) / (Bruto(1) - 1000m), 3);
        Assert.Equal(17.5m, r[0].GetProperty("aliquotaMedia").GetDecimal(), 3);
        Assert.Equal(0m, r[1].GetProperty("aliquotaMedia").GetDecimal());
        Assert.Equal(Bruto(1), r[1].GetProperty("valorFinalLiquido").GetDecimal());
    }

    [Fact]
    public async Task Comparador_le_a_taxa_com_ponto_decimal_num_servidor_pt_BR()
    {
        // With the execution context preserved, the culture set below reaches the request. The
        // server then parses "110.5" under pt-BR, whose decimal separator is a comma.
        _api.Server.PreserveExecutionContext = true; // the request runs in the test's culture
        var c = await PerfilAsync();
        // The culture is set after PerfilAsync, so only the Comparar request runs in pt-BR.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
        var cmp = await (await c.GetAsync("/api/Investimentos/Comparar?inicial=1000&meses=12&props=CDB:CDI:110.5")).ReadJsonAsync();
        Assert.Equal(110.5m, cmp.GetProperty("resultados")[0].GetProperty("taxaPct").GetDecimal());
    }

    [Fact]
    public async Task Carne_Leao_deduz_a_despesa_vinculada_e_aplica_a_tabela_progressiva_do_semente()
    {
        var c = await PerfilAsync();
        var conta = await ApiData.CriarContaAsync(c, "Conta PF");
        var receita = await ApiData.CriarCategoriaAsync(c, "Honorários", "E");
        var saude = await ApiData.CriarCategoriaAsync(c, "Saúde PF", "S");
        // The subcategory sits under the revenue category, and the toggle marks that category and
        // subcategory pair as taxable. The link then makes "Saúde PF" expenses deductible from
        // that revenue.
        var sub = (await (await c.PostAsJsonAsync("/api/Subcategorias", new { CategoriaId = receita, SubcategoriaDes = "Consultas" })).ReadJsonAsync()).GetProperty("subcategoriaId").GetInt16();
        (await c.PostAsync($"/api/CarneLeo/ToggleTributavel?cat={receita}&sub={sub}&status=true", null)).EnsureSuccessStatusCode();
        (await c.PostAsync($"/api/CarneLeo/AddVinculo?catRec={receita}&catDed={saude}", null)).EnsureSuccessStatusCode();
        var hoje = DateTimeHelper.Today;
        // 8000 of taxable revenue and a 300 linked expense in the current month leave a base of
        // 7700.
        await c.PostAsJsonAsync("/api/Movimentacoes", new { MovimentacaoData = hoje, MovimentacaoDesc = "Honorários", MovimentacaoValor = 8000m, ContaId = conta, CategoriaId = receita, SubcategoriaId = sub, MovimentacaoStatus = true });
        await ApiData.LancarAsync(c, conta, saude, -300m, hoje, "Consulta médica");

        // mesAno is year × 100 + month, so January 2020 gives 202001.
        var mes = await (await c.GetAsync($"/api/CarneLeo/Summary?mesAno={hoje.Year * 100 + hoje.Month}")).ReadJsonAsync();
        Assert.Equal(300m, mes.GetProperty("deducaoTotal").GetDecimal());
        Assert.Equal(7700m, mes.GetProperty("baseCalculo").GetDecimal());
        // Top bracket of the monthly table: 27.5% less R$ 908.73.
        Assert.Equal(27.5m, mes.GetProperty("aliquota").GetDecimal());
        Assert.Equal(7700m * 0.275m - 908.73m, mes.GetProperty("irDevido").GetDecimal());
    }

    [Fact]
    public async Task Carne_Leao_vinculo_de_subcategoria_nao_deduz_a_subcategoria_de_mesmo_numero_de_outra_categoria()
    {
        var c = await PerfilAsync();
        var conta = await ApiData.CriarContaAsync(c, "Conta Sub");
        var medica = await ApiData.CriarCategoriaAsync(c, "Médica", "S");
        var lazer = await ApiData.CriarCategoriaAsync(c, "Lazer PF", "S");
        async Task<short> Sub(short cat, string nome) => (await (await c.PostAsJsonAsync("/api/Subcategorias", new { CategoriaId = cat, SubcategoriaDes = nome })).ReadJsonAsync()).GetProperty("subcategoriaId").GetInt16();
        var consulta = await Sub(medica, "Consulta");
        var cinema = await Sub(lazer, "Cinema");
        // Equal ids set up the case: a link matched on subcategory number alone would also deduct
        // the 100 Cinema expense from the other category.
        Assert.Equal(consulta, cinema); // subcategory ids count from 1 in each category
        (await c.PostAsync($"/api/CarneLeo/AddVinculo?catRec={medica}&catDed={medica}&subDed={consulta}", null)).EnsureSuccessStatusCode();
        // Both expenses fall on the same day, so they land in the same Summary month.
        var dia = DateTimeHelper.Today.AddYears(-2);
        foreach (var (cat, sub, valor) in new[] { (medica, consulta, -300m), (lazer, cinema, -100m) })
            await c.PostAsJsonAsync("/api/Movimentacoes", new { MovimentacaoData = dia, MovimentacaoDesc = "Despesa", MovimentacaoValor = valor, ContaId = conta, CategoriaId = cat, SubcategoriaId = sub, MovimentacaoStatus = true });

        var mes = await (await c.GetAsync($"/api/CarneLeo/Summary?mesAno={dia.Year * 100 + dia.Month}")).ReadJsonAsync();
        // Only the 300 Consulta expense counts. A total of 400 would mean Cinema was matched by
        // number alone.
        Assert.Equal(300m, mes.GetProperty("deducaoTotal").GetDecimal());
    }

    [Fact]
    public async Task Carne_Leao_deduz_a_despesa_do_ultimo_dia_do_mes_com_hora()
    {
        var c = await PerfilAsync();
        var conta = await ApiData.CriarContaAsync(c, "Conta Fim de Mes");
        var dentista = await ApiData.CriarCategoriaAsync(c, "Dentista PF", "S");
        (await c.PostAsync($"/api/CarneLeo/AddVinculo?catRec={dentista}&catDed={dentista}", null)).EnsureSuccessStatusCode();
        // The expense is at 15:30 on 31 January, so a month end compared as 31 January 00:00 would
        // leave it out.
        await ApiData.LancarAsync(c, conta, dentista, -250m, new DateTime(2020, 1, 31, 15, 30, 0), "Dentista");

        var mes = await (await c.GetAsync("/api/CarneLeo/Summary?mesAno=202001")).ReadJsonAsync();
        Assert.Equal(250m, mes.GetProperty("deducaoTotal").GetDecimal());
    }

    [Fact]
    public async Task IRPF_abate_o_resgate_do_saldo_em_31_12()
    {
        var c = await PerfilAsync();
        var ano = DateTimeHelper.Today.Year - 1;
        // Both accounts share product, index, rate and start date, and differ only in opening
        // balance.
        async Task<short> Cdb(string nome, decimal valor) => (await (await c.PostAsJsonAsync("/api/Contas", new { ContaDes = nome, ContaTipo = "I", ContaSaldoInicial = valor, BancoId = ApiFactory.BancoId,
            InvestimentoProduto = "CDB", InvestimentoIndexador = "CDI", InvestimentoTaxaPct = 100m, InvestimentoDataInicio = new DateTime(ano, 1, 2) })).ReadJsonAsync()).GetProperty("contaId").GetInt16();
        async Task<decimal> Saldo(string nome) => (await (await c.GetAsync($"/api/Investimentos/IRPFReport?ano={ano}")).ReadJsonAsync())
            .GetProperty("bensEDireitos").EnumerateArray().Single(b => b.GetProperty("descriminacao").GetString()!.EndsWith(nome)).GetProperty("saldoAnoCalendario").GetDecimal();
        var cdb = await Cdb("CDB IRPF", 1000m);
        await Cdb("CDB IRPF 800", 800m);
        // A 200 withdrawal in June from the 1000 account leaves 800 of the oldest contribution.
        // That equals the other account's opening balance, so the two year-end balances must
        // match.
        await c.PostAsJsonAsync("/api/Movimentacoes", new { MovimentacaoData = new DateTime(ano, 6, 1), MovimentacaoDesc = "Resgate", MovimentacaoValor = -200m, ContaId = cdb, MovimentacaoStatus = true, MovimentacaoPosicao = "C" });
        // O resgate sai do aporte mais antigo: o que resta rende como se só ele tivesse sido aplicado.
        Assert.Equal(await Saldo("CDB IRPF 800"), await Saldo("CDB IRPF"));
    }

    [Fact]
    public async Task IRPF_conta_o_investimento_sem_data_de_inicio()
    {
        var c = await PerfilAsync();
        // No InvestimentoDataInicio is sent, yet the current year's report must still list the
        // account with its opening 1000.
        await c.PostAsJsonAsync("/api/Contas", new { ContaDes = "CDB sem data", ContaTipo = "I", ContaSaldoInicial = 1000m, BancoId = ApiFactory.BancoId,
            InvestimentoProduto = "CDB", InvestimentoIndexador = "CDI", InvestimentoTaxaPct = 100m });
        var irpf = await (await c.GetAsync($"/api/Investimentos/IRPFReport?ano={DateTimeHelper.Today.Year}")).ReadJsonAsync();
        Assert.Equal(1000m, irpf.GetProperty("bensEDireitos").EnumerateArray()
            .Single(b => b.GetProperty("descriminacao").GetString()!.EndsWith("CDB sem data")).GetProperty("saldoAnoCalendario").GetDecimal());
    }

    [Fact]
    public async Task SubcategoriaBase_da_rota_categoria_subcategoria_e_a_linha_pedida()
    {
        var c = await PerfilAsync();
        // Route values are category 2 and subcategory 1 of the seeded base table.
        var sub = await (await c.GetAsync("/api/SubcategoriaBase/2/1")).ReadJsonAsync();
        Assert.Equal("Mercado", sub.GetProperty("subcategoriaBaseDes").GetString());
        Assert.Equal(2, sub.GetProperty("categoriaBaseId").GetInt32());
    }
}
