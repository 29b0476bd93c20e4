using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.Tests.Api;

/// <summary>Creates through the API the rows the area tests start from.</summary>
public static class ApiData
{
    public static async Task<JsonElement> ReadJsonAsync(this HttpResponseMessage resp)
    {
        var body = await resp.Content.ReadAsStringAsync();
        Assert.True(resp.IsSuccessStatusCode, $"{(int)resp.StatusCode} {resp.RequestMessage?.Method} {resp.RequestMessage?.RequestUri}: {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>POST api/Contas; tipo "C" = conta corrente, "R" = cartão de crédito.</summary>
    public static async Task<short> CriarContaAsync(HttpClient c, string nome, string tipo = "C", short? fechamento = null, short? vencimento = null)
    {
        var json = await (await c.PostAsJsonAsync("/api/Contas", new
        {
            ContaDes = nome, ContaTipo = tipo, ContaSaldoInicial = 0m, BancoId = ApiFactory.BancoId,
            ContaAg = "", ContaNum = "", ContaCartaoFinalnum = "",
            ContaFechamentofatura = fechamento, ContaVencimentoFatura = vencimento, ContaLimite = tipo == "R" ? 5000m : (decimal?)null
        })).ReadJsonAsync();
        return json.GetProperty("contaId").GetInt16();
    }

    /// <summary>POST api/Categorias; tipo "D" = despesa.</summary>
    public static async Task<short> CriarCategoriaAsync(HttpClient c, string nome, string tipo = "D")
    {
        var json = await (await c.PostAsJsonAsync("/api/Categorias", new { CategoriaDes = nome, CategoriaTipo = tipo, CategoriaIco = Array.Empty<byte>(), CategoriaIcoGxi = "" })).ReadJsonAsync();
        return json.GetProperty("categoriaId").GetInt16();
    }

    /// <summary>POST api/Movimentacoes.</summary>
    public static async Task<JsonElement> LancarAsync(HttpClient c, short contaId, short? categoriaId, decimal valor, DateTime data, string desc, bool fixa = false)
        => await (await c.PostAsJsonAsync("/api/Movimentacoes", new
        {
            MovimentacaoData = data, MovimentacaoDesc = desc, MovimentacaoValor = valor, ContaId = contaId, CategoriaId = categoriaId,
            MovimentacaoDespfixa = fixa, MovimentacaoPosicao = "A", MovimentacaoParcTot = (short)1, MovimentacaoParcatual = (short)1
        })).ReadJsonAsync();

    /// <summary>
    /// Another owner, written straight to the database (a copy of <paramref name="me"/> under a new id), with account 1
    /// "Casa" shared with me as collaborator and account 2 "Particular" not shared (both with an unlock password);
    /// <paramref name="linhas"/> adds the owner's rows before the save. Returns the owner's id.
    /// </summary>
    public static Task<short> DonoQueCompartilhaAsync(ApiFactory api, short me, Action<AlvaVanContext, short>? linhas = null) => api.WithDbAsync(async db =>
    {
        var u = await db.Usuarios.AsNoTracking().FirstAsync(x => x.UsuarioId == me);
        u.UsuarioId = (short)(await db.Usuarios.MaxAsync(x => x.UsuarioId) + 1);
        u.UsuarioEmail = "dono-" + u.UsuarioEmail;
        db.Usuarios.Add(u);
        foreach (var (id, nome) in new[] { ((short)1, "Casa"), ((short)2, "Particular") })
            db.Conta.Add(new Conta { UsuarioId = u.UsuarioId, ContaId = id, ContaDes = nome, ContaTipo = "C", BancoId = ApiFactory.BancoId,
                ContaAg = "", ContaNum = "", ContaCartaoFinalnum = "", ContaSenhadesbloqueioExtrato = "1234", SyncId = Guid.NewGuid(), UpdatedAt = 1 });
        db.ContaCompartilhamentos.Add(new ContaCompartilhamento { OwnerUsuarioId = u.UsuarioId, ContaId = 1, ConvidadoEmail = "",
            ConvidadoUsuarioId = me, Permissao = "COLABORADOR", Status = "ACEITO", DataConvite = DateTime.UtcNow });
        linhas?.Invoke(db, u.UsuarioId);
        await db.SaveChangesAsync();
        return u.UsuarioId;
    });
}
