/*
 * Exercises the AI fallback of OFX matching under IaApiFactory, whose Modelo returns a scripted
 * reply and keeps the last prompt. An open -158 entry is written straight to the database. An OFX
 * debit of -160 dated one day later is then matched twice with the same scope and service. The
 * first reply picks candidate 1, so entry 7001 is expected; the second reports no match, so null
 * is expected.
 */
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api.Services;

/// <summary>AI fallback of OFX reconciliation on the SQLite database, through the edition's AI provider.</summary>
public class AIMatchingTests : IClassFixture<IaApiFactory>
{
    private readonly IaApiFactory _api;
    public AIMatchingTests(IaApiFactory api) => _api = api;

    [Fact]
    public async Task Lancamento_em_aberto_com_valor_na_faixa_vira_candidato_e_a_ia_o_escolhe()
    {
        await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        var conta = await _api.ContaAsync(uid, "Corrente");
        using var scope = _api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
        // The fixed id 7001 lets the prompt check below find this entry listed as "[1] ID=7001".
        db.Movimentacaos.Add(new Movimentacao
        {
            UsuarioId = uid, MovimentacaoId = 7001, ContaId = conta, MovimentacaoData = new DateTime(2026, 12, 4),
            MovimentacaoDesc = "Mercado do bairro", MovimentacaoValor = -158m, MovimentacaoPosicao = "A",
        });
        await db.SaveChangesAsync();

        // As the model would: the first candidate matches.
        _api.Modelo.Responde = _ => """{"match":true,"candidateIndex":1,"confidence":90,"reasoning":"mesmo valor"}""";
        var servico = scope.ServiceProvider.GetRequiredService<IAIMatchingService>();

        var ofx = new OfxTransactionDTO { Date = new DateTime(2026, 12, 5), Amount = -160m, Description = "SUPERMERCADO BOM PRECO" };
        var match = await servico.TryAIMatchAsync(ofx, uid, conta);

        Assert.Contains("Description: SUPERMERCADO BOM PRECO", _api.Modelo.Ultimo.Prompt);
        Assert.Contains("[1] ID=7001", _api.Modelo.Ultimo.Prompt);
        Assert.NotNull(match);
        Assert.Equal(7001m, match!.MovimentacaoId);

        // The model finds no candidate that fits: no match.
        _api.Modelo.Responde = _ => """{"match":false,"reasoning":"nenhum lançamento parecido"}""";
        // Only the scripted reply changes, and the same OFX transaction now yields null.
        Assert.Null(await servico.TryAIMatchAsync(ofx, uid, conta));
    }
}
