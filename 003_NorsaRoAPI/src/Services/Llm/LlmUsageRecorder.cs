using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NorsaRo.API.Services.Llm;

/// <summary>
/// Grava o consumo de uma chamada de LLM externo em <c>LlmUsageLogs</c>.
///
/// <see cref="RegistrarAsync"/> CRIA o próprio <see cref="IServiceScope"/> e
/// grava por ele, para não depender do contexto de EF do request, que pode
/// ser descartado antes de o <c>SaveChangesAsync</c> terminar.
///
/// Uma falha na gravação só vira log: a chamada de IA em si não é afetada,
/// mas o gasto fica fora do painel.
/// </summary>
public sealed class LlmUsageRecorder : ILlmUsageRecorder
{
    readonly IServiceScopeFactory _scopeFactory;
    readonly ILlmPricing _pricing;
    readonly ILogger<LlmUsageRecorder> _logger;

    public LlmUsageRecorder(
        IServiceScopeFactory scopeFactory,
        ILlmPricing pricing,
        ILogger<LlmUsageRecorder> logger)
    {
        _scopeFactory = scopeFactory;
        _pricing = pricing;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task RegistrarAsync(
        short usuarioId,
        string provider,
        string? model,
        int inputTokens,
        int outputTokens,
        string context,
        CancellationToken ct = default)
    {
        try
        {
            // O escopo próprio garante que o AlvaVanContext não é o do request; ele é descartado
            // ao sair do try, mesmo em falha.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();

            // O custo é calculado com os tokens originais, antes do clamp; tokens negativos gravam
            // contagem 0 mas custo negativo.
            db.LlmUsageLogs.Add(new LlmUsageLog
            {
                UsuarioId = usuarioId,
                Provider = provider,
                Model = model ?? "(desconhecido)",
                InputTokens = inputTokens < 0 ? 0 : inputTokens,
                OutputTokens = outputTokens < 0 ? 0 : outputTokens,
                TotalCost = _pricing.Calcular(model, inputTokens, outputTokens),
                Timestamp = DateTimeHelper.Now,
                Context = string.IsNullOrWhiteSpace(context) ? "(sem contexto)" : context
            });

            // Cancelamento também cai no catch e vira log de erro, sem propagar para quem chamou.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // Qualquer exceção é engolida de propósito, inclusive erros de preço ou de
            // configuração, para não derrubar a chamada de IA.
            _logger.LogError(ex,
                "[LLM-USO] Falhou ao registrar consumo (user={UserId} ctx={Context} modelo={Model}). A chamada de IA em si NÃO foi afetada, mas este gasto ficou fora do painel.",
                usuarioId, context, model);
        }
    }
}
