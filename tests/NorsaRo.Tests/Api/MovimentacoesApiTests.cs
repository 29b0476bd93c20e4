/*
 * Exercises the Movimentacoes endpoints end to end: the month listing and its transfer filters,
 * fixed-expense templates and their materialization, deletion of an unlinked transfer pair,
 * case-insensitive search, a fixed transfer whose incoming leg fails, and a transfer edit that
 * must spare a similarly described transfer. Each class gets its own ApiFactory. WithDbAsync reads
 * the database directly to check rows the API does not return, such as soft-deleted ones.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.Tests.Api;

public class MovimentacoesApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MovimentacoesApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Lancamento_com_categoria_aparece_no_mes_e_despesa_fixa_materializa()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var categoria = await ApiData.CriarCategoriaAsync(c, "Mercado");
        var hoje = DateTimeHelper.Today;

        // LancarAsync returns the created entry, whose categoriaId must echo the category sent.
        var mov = await ApiData.LancarAsync(c, conta, categoria, -123.45m, hoje, "Feira");
        Assert.Equal(categoria, mov.GetProperty("categoriaId").GetInt16());

        var inicio = new DateTime(hoje.Year, hoje.Month, 1);
        // The range runs from the first day to the last day of the current month: the first plus
        // one month minus one day, such as 1 March to 31 March.
        var mes = await (await c.GetAsync($"/api/Movimentacoes?DataInicio={inicio:yyyy-MM-dd}&DataFim={inicio.AddMonths(1).AddDays(-1):yyyy-MM-dd}")).ReadJsonAsync();
        // The listing resolves the category id to its name in movimentacaoCategoria.
        Assert.Contains(mes.EnumerateArray(), m => m.GetProperty("movimentacaoDesc").GetString() == "Feira"
            && m.GetProperty("movimentacaoValor").GetDecimal() == -123.45m && m.GetProperty("movimentacaoCategoria").GetString() == "Mercado");

        // Despesa fixa: o template gera a instância do mês pedido, uma só vez.
        var template = await ApiData.LancarAsync(c, conta, categoria, -80m, hoje, "Internet", fixa: true);
        var templateId = template.GetProperty("movimentacaoId").GetDecimal();
        var templates = await (await c.GetAsync("/api/Movimentacoes/FixedExpenseTemplates")).ReadJsonAsync();
        Assert.Contains(templates.EnumerateArray(), t => t.GetProperty("movimentacaoId").GetDecimal() == templateId);
        // Its month is projected in the list, but not among the transfers only; a fixed transfer's month is, and not when transfers are hidden.
        (await c.PostAsJsonAsync("/api/Movimentacoes", new { MovimentacaoData = hoje, MovimentacaoDesc = "Reserva", MovimentacaoValor = -50m, ContaId = conta,
            MovimentacaoDespfixa = true, MovimentacaoTag = "TRANSFERENCIA", MovimentacaoTrfContaOrigemId = conta, MovimentacaoPosicao = "A" })).EnsureSuccessStatusCode();
        // "Reserva" is a fixed entry tagged TRANSFERENCIA whose MovimentacaoTrfContaOrigemId
        // points to its own account. mesFiltrado repeats the month query with one flag set to true
        // and keeps only the descriptions.
        var mesFiltrado = async (string f) => (await (await c.GetAsync($"/api/Movimentacoes?DataInicio={inicio:yyyy-MM-dd}&DataFim={inicio.AddMonths(1).AddDays(-1):yyyy-MM-dd}&{f}=true")).ReadJsonAsync())
            .EnumerateArray().Select(m => m.GetProperty("movimentacaoDesc").GetString()!).ToList();
        var somenteTransferencias = await mesFiltrado("somenteTransferencias");
        Assert.DoesNotContain(somenteTransferencias, d => d.StartsWith("Internet"));
        Assert.Contains(somenteTransferencias, d => d.StartsWith("Reserva"));
        var semTransferencias = await mesFiltrado("excluirTransferencias");
        Assert.DoesNotContain(semTransferencias, d => d.StartsWith("Reserva"));
        Assert.Contains(semTransferencias, d => d.StartsWith("Internet"));
        var alvo = hoje.AddMonths(1);
        // Materializing next month's instance: it points back through movimentacaoOrigemTemplateId
        // and is not fixed itself.
        var inst = await (await c.PostAsJsonAsync("/api/Movimentacoes/materialize-fixed", new { TemplateId = templateId, TargetDate = alvo })).ReadJsonAsync();
        Assert.Equal(templateId, inst.GetProperty("movimentacaoOrigemTemplateId").GetDecimal());
        Assert.False(inst.GetProperty("movimentacaoDespfixa").GetBoolean());
        // A second call for the same template and date returns the same id, and the template then
        // reports exactly one generated occurrence.
        var repetida = await (await c.PostAsJsonAsync("/api/Movimentacoes/materialize-fixed", new { TemplateId = templateId, TargetDate = alvo })).ReadJsonAsync();
        Assert.Equal(inst.GetProperty("movimentacaoId").GetDecimal(), repetida.GetProperty("movimentacaoId").GetDecimal());
        var depois = await (await c.GetAsync("/api/Movimentacoes/FixedExpenseTemplates")).ReadJsonAsync();
        Assert.Equal(1, depois.EnumerateArray().Single(t => t.GetProperty("movimentacaoId").GetDecimal() == templateId).GetProperty("ocorrenciasGeradas").GetInt32());
        // Removing the template tombstones its instance, which carries the link in the template id alone.
        (await c.DeleteAsync($"/api/Movimentacoes/{templateId}/gerar-fixa")).EnsureSuccessStatusCode();
        var instId = inst.GetProperty("movimentacaoId").GetDecimal();
        // The instance must still exist with its template id and IsDeleted set, so it is
        // soft-deleted, and this can only be seen through the database.
        Assert.True(await _api.WithDbAsync(db => db.Movimentacaos.AnyAsync(m => m.MovimentacaoId == instId && m.MovimentacaoOrigemTemplateId == templateId && m.IsDeleted)));
    }

    [Fact]
    public async Task Excluir_transferencia_sem_vinculo_exclui_o_par_pelo_valor_espelhado()
    {
        var c = await _api.CreateUserClientAsync();
        var origem = await ApiData.CriarContaAsync(c, "Corrente");
        var destino = await ApiData.CriarContaAsync(c, "Poupança");
        // The incoming leg gets no category and no link to the outgoing one. Only the mirrored
        // amount, +100 against -100, and the same date tie them.
        var hoje = DateTimeHelper.Today;
        // Saída que aponta a conta do par; a entrada espelhada não tem vínculo nenhum com ela.
        var saida = await (await c.PostAsJsonAsync("/api/Movimentacoes", new
        {
            MovimentacaoData = hoje, MovimentacaoDesc = "Para poupança", MovimentacaoValor = -100m, ContaId = origem,
            MovimentacaoTrfContaOrigemId = destino, MovimentacaoPosicao = "A"
        })).ReadJsonAsync();
        var entrada = await ApiData.LancarAsync(c, destino, null, 100m, hoje, "Da corrente");

        (await c.DeleteAsync($"/api/Movimentacoes/{saida.GetProperty("movimentacaoId").GetDecimal()}")).EnsureSuccessStatusCode();
        var entradaId = entrada.GetProperty("movimentacaoId").GetDecimal();
        // Deleting the outgoing leg must soft-delete that unlinked incoming leg too.
        Assert.True(await _api.WithDbAsync(db => db.Movimentacaos.AnyAsync(m => m.MovimentacaoId == entradaId && m.IsDeleted)));
    }
}

/// <summary>In a class of its own: each API factory allows a few sign-ups and logins a minute.</summary>
public class MovimentacoesBuscaApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MovimentacoesBuscaApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Busca_por_descricao_nao_diferencia_maiusculas()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var hoje = DateTimeHelper.Today;
        await ApiData.LancarAsync(c, conta, null, -45.90m, hoje, "PADARIA BOM PAO");

        // A lower-case search on one day must find exactly the upper-case entry.
        var achados = await (await c.GetAsync($"/api/Movimentacoes/filtro?DataInicio={hoje:yyyy-MM-dd}&DataFim={hoje:yyyy-MM-dd}&Descricao=padaria")).ReadJsonAsync();
        Assert.Equal("PADARIA BOM PAO", Assert.Single(achados.EnumerateArray()).GetProperty("movimentacaoDesc").GetString());
    }
}

/// <summary>In a class of its own: each API factory allows a few sign-ups and logins a minute.</summary>
public class MovimentacoesTransferenciaFixaApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MovimentacoesTransferenciaFixaApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Transferencia_fixa_cuja_entrada_falha_nao_deixa_a_saida_sozinha()
    {
        var c = await _api.CreateUserClientAsync();
        var corrente = await ApiData.CriarContaAsync(c, "Corrente");
        // Cartão ainda sem dia de fechamento: a pata de entrada é recusada.
        var cartao = await ApiData.CriarContaAsync(c, "Visa", tipo: "R");
        var hoje = DateTimeHelper.Today;
        var modelo = (await (await c.PostAsJsonAsync("/api/Movimentacoes", new { MovimentacaoData = hoje, MovimentacaoDesc = "Pagto cartão", MovimentacaoValor = -300m,
            ContaId = corrente, MovimentacaoDespfixa = true, MovimentacaoTag = "TRANSFERENCIA", MovimentacaoTrfContaOrigemId = cartao, MovimentacaoPosicao = "A" }))
            .ReadJsonAsync()).GetProperty("movimentacaoId").GetDecimal();

        var alvo = hoje.AddMonths(1);
        // Materialization must fail, and no live row may carry this template id afterwards, so
        // neither leg survives.
        Assert.False((await c.PostAsJsonAsync("/api/Movimentacoes/materialize-fixed", new { TemplateId = modelo, TargetDate = alvo })).IsSuccessStatusCode);
        Assert.False(await _api.WithDbAsync(db => db.Movimentacaos.AnyAsync(m => m.MovimentacaoOrigemTemplateId == modelo && !m.IsDeleted)));
    }

    [Fact]
    public async Task Editar_transferencia_sem_ImpId_nao_altera_outra_cuja_descricao_contem_a_mesma()
    {
        var c = await _api.CreateUserClientAsync();
        // The user id is taken right after the client is created, to limit the database query to
        // this user's rows.
        var usuario = _api.UltimoUsuarioId;
        var corrente = await ApiData.CriarContaAsync(c, "Corrente");
        var poupanca = await ApiData.CriarContaAsync(c, "Poupança");
        var hoje = DateTimeHelper.Today;
        // Pernas lançadas uma a uma, sem ImpId, como chegam do app.
        var perna = async (string desc, decimal valor, short conta, short outra) => (await (await c.PostAsJsonAsync("/api/Movimentacoes", new { MovimentacaoData = hoje,
            MovimentacaoDesc = desc, MovimentacaoValor = valor, ContaId = conta, MovimentacaoTag = "TRANSFERENCIA", MovimentacaoTrfContaOrigemId = outra, MovimentacaoPosicao = "A" }))
            .ReadJsonAsync()).GetProperty("movimentacaoId").GetDecimal();
        // Both transfers run between the same two accounts on the same day, and "Aluguel garagem"
        // contains "Aluguel". The description filter therefore reads all four legs, and only the
        // exact base match spares the garagem pair.
        var garagem = new[] { await perna("Transferência para Poupança - Aluguel garagem", -50m, corrente, poupanca), await perna("Transferência de Corrente - Aluguel garagem", 50m, poupanca, corrente) };
        var aluguel = new[] { await perna("Transferência para Poupança - Aluguel", -900m, corrente, poupanca), await perna("Transferência de Corrente - Aluguel", 900m, poupanca, corrente) };

        (await c.PutAsJsonAsync($"/api/Movimentacoes/Transferencia/{aluguel[0]}", new { DataTransferencia = hoje, Valor = 950m, ContaOrigemId = corrente, ContaDestinoId = poupanca,
            Descricao = "Aluguel", UpdateFuture = true, NumeroParcelas = 1 })).EnsureSuccessStatusCode();
        // The values come from the database, keyed by id, after the Aluguel outgoing leg was
        // edited to 950 for a single instalment.
        var valores = await _api.WithDbAsync(db => db.Movimentacaos.Where(m => m.UsuarioId == usuario && (garagem.Contains(m.MovimentacaoId) || aluguel.Contains(m.MovimentacaoId))).ToDictionaryAsync(m => m.MovimentacaoId, m => m.MovimentacaoValor));
        // The Aluguel legs take -950 and 950, signed by leg. The garagem legs keep -50 and 50.
        Assert.Equal(new[] { -950m, 950m, -50m, 50m }, new[] { valores[aluguel[0]], valores[aluguel[1]], valores[garagem[0]], valores[garagem[1]] });
    }
}
