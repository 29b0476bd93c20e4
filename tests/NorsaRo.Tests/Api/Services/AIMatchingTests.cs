using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api.Services;

/// <summary>AI fallback of OFX reconciliation on the SQLite database (desktop edition).</summary>
public class AIMatchingTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public AIMatchingTests(ApiFactory api) => _api = api;

    /// <summary>Answers every call as the model would: the first candidate matches.</summary>
    private sealed class ModeloResponde : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(
                    """{"candidates":[{"content":{"parts":[{"text":"{\"match\":true,\"candidateIndex\":1,\"confidence\":90,\"reasoning\":\"mesmo valor\"}"}]}}]}""",
                    Encoding.UTF8, "application/json")
            });
    }

    [Fact]
    public async Task Lancamento_em_aberto_com_valor_na_faixa_vira_candidato_e_a_ia_o_escolhe()
    {
        await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        var conta = await _api.ContaAsync(uid, "Corrente");
        using var scope = _api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
        db.Movimentacaos.Add(new Movimentacao
        {
            UsuarioId = uid, MovimentacaoId = 7001, ContaId = conta, MovimentacaoData = new DateTime(2026, 12, 4),
            MovimentacaoDesc = "Mercado do bairro", MovimentacaoValor = -158m, MovimentacaoPosicao = "A",
        });
        await db.SaveChangesAsync();

        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Gemini:ApiKey"] = "chave-de-teste", ["Gemini:BaseUrl"] = "http://gemini.invalid",
        }).Build();
        var servico = new AIMatchingService(db, config, NullLogger<AIMatchingService>.Instance, new HttpClient(new ModeloResponde()));

        var ofx = new OfxTransactionDTO { Date = new DateTime(2026, 12, 5), Amount = -160m, Description = "SUPERMERCADO BOM PRECO" };
        var match = await servico.TryAIMatchAsync(ofx, uid, conta);

        Assert.NotNull(match);
        Assert.Equal(7001m, match!.MovimentacaoId);
    }
}
