using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.Tests.Api;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>
/// Dados que as páginas de movimentações, relatórios, investimentos... pressupõem, criados pela própria
/// Web (formulário de contas, proxy de categorias); os ids vêm do banco da API.
/// </summary>
internal static class PaginasDados
{
    /// <summary>Um usuário só desta classe de teste: o plano de teste limita o número de contas.</summary>
    public static async Task<HttpClient> NovoUsuarioAsync(WebAppFixture web)
    {
        var email = $"v{Guid.NewGuid():N}@teste.com.br";
        await web.CriarUsuarioAsync(email, "Senha123abc");
        return await web.EntrarAsync(email, "Senha123abc");
    }

    public static async Task<short> CriarContaAsync(WebAppFixture web, HttpClient c, string nome, string tipo = "C", string saldo = "0")
    {
        var r = await EnviarAsync(c, "/Contas/Create", "/Contas/Create",
            new() { ["ContaTipo"] = tipo, ["ContaDes"] = nome, ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaSaldoInicial"] = saldo });
        Assert.True(r.StatusCode == HttpStatusCode.Redirect, $"Contas/Create -> {(int)r.StatusCode}");
        return await web.ComBancoAsync(db => db.Conta.Where(x => x.ContaDes == nome).Select(x => x.ContaId).SingleAsync());
    }

    public static async Task<short> CriarCategoriaAsync(WebAppFixture web, HttpClient c, string nome, string tipo = "S")
    {
        (await c.PostAsJsonAsync("/api/Categorias", new { CategoriaDes = nome, CategoriaTipo = tipo, IsDeleted = false, CategoriaIcoGxi = "bi-tag", CategoriaIco = "" })).EnsureSuccessStatusCode();
        return await web.ComBancoAsync(db => db.Categoria.Where(x => x.CategoriaDes == nome).Select(x => x.CategoriaId).SingleAsync());
    }

    /// <summary>Lança uma despesa pelo formulário /Movimentacoes/Create e segue o redirecionamento.</summary>
    public static async Task<string> LancarDespesaAsync(HttpClient c, short contaId, short categoriaId, string descricao, string valor)
    {
        var r = await EnviarAsync(c, "/Movimentacoes/Create?tipoForca=despesa", "/Movimentacoes/Create", new()
        {
            ["TipoMovimentacao"] = "S",
            ["MovimentacaoDesc"] = descricao,
            ["MovimentacaoValor"] = valor,
            ["MovimentacaoData"] = DateTime.Today.ToString("yyyy-MM-dd"),
            ["ContaId"] = contaId.ToString(),
            ["CategoriaId"] = categoriaId.ToString(),
            ["MovimentacaoParcTot"] = "1",
            ["OwnerUsuarioId"] = "0",
            ["MovimentacaoOrigemId"] = "0",
        });
        Assert.True(r.StatusCode == HttpStatusCode.Redirect,
            $"Create -> {(int)r.StatusCode} " + System.Text.RegularExpressions.Regex.Match(WebUtility.HtmlDecode(await r.Content.ReadAsStringAsync()), "(?s)validation-summary-errors.*?</ul>").Value);
        return r.Headers.Location!.ToString();
    }

    /// <summary>A página como texto: as views codificam os acentos dos dados (&amp;#xE7;...), o texto os devolve.</summary>
    public static async Task<string> TextoAsync(HttpClient c, string url) => WebUtility.HtmlDecode(await PaginaAsync(c, url));

    public static string Unico(string prefixo) => prefixo + " " + Guid.NewGuid().ToString("N")[..8];
}
