using NorsaRo.API.Services.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

/// <summary>
/// Request para reconciliação com fatura PDF — o frontend extrai o valor TOTAL da fatura
/// (campo "Total da Fatura") do PDF e compara com o valor calculado antes de pagar.
/// </summary>
public class ReconciliacaoRequest
{
    /// <summary>Valor total da fatura extraído do PDF (campo "Total da Fatura / Nova Fatura").</summary>
    public decimal ValorInformado { get; set; }

    /// <summary>
    /// Quando true, faz chamada de IA pra identificar duplicatas com descrição suspeita
    /// e validar categorias.
    /// </summary>
    public bool IncludeAi { get; set; }
}

/// <summary>
/// Resultado da reconciliação automática de uma fatura.
/// Inclui o totalizador por sinal + detecção de duplicatas + análise opcional da IA.
/// </summary>
public class FaturaReconciliacaoDTO
{
    /// <summary>
    /// Diferenca compares the printed total with the computed one; for example, 1500.00 printed
    /// against 1450.00 computed leaves a gap of 50.00, with the sign set by the order of
    /// subtraction.
    /// </summary>
    public decimal ValorInformado { get; set; }
    public decimal ValorCalculado { get; set; }
    public decimal Diferenca { get; set; }

    /// <summary>Duplicatas suspeitas (valor + data próximos) — usuário pode excluir.</summary>
    public List<DuplicataSuspeitaDTO> Duplicatas { get; set; } = [];

    /// <summary>Parcelas com sinal invertido (ex: parcela em débito ao invés de crédito).</summary>
    public List<ItemSuspeitoDTO> SinaisInvertidos { get; set; } = [];

    /// <summary>Parcelas com NR_PARCELAS divergente das parcelas reais.</summary>
    public List<ItemSuspeitoDTO> ParcelasInconsistentes { get; set; } = [];

    /// <summary>Análise da IA. Null se IA não pedida ou indisponível.</summary>
    public AnaliseAiDTO? AnaliseIa { get; set; }

    /// <summary>True se a IA pedida mas bloqueada por exceder quota.</summary>
    public bool IaQuotaExceeded { get; set; }

    /// <summary>Mensagem de erro amigável quando a IA falhou.</summary>
    public string? IaErro { get; set; }

    /// <summary>True se a IA bloqueada porque usuário não é Premium.</summary>
    public bool IaRequerPremium { get; set; }

    /// <summary>URL de upgrade pra tela de planos (quando IaRequerPremium=true).</summary>
    public string? IaUpgradeUrl { get; set; }
}

public class DuplicataSuspeitaDTO
{
    /// <summary>
    /// The pair of IDs lacks the decimal identifier converter applied to ItemSuspeitoDTO, so these
    /// IDs use default JSON number handling.
    /// </summary>
    public decimal MovimentacaoIdA { get; set; }
    public decimal MovimentacaoIdB { get; set; }
    public DateTime DataA { get; set; }
    public DateTime DataB { get; set; }
    /// <summary>
    /// A single amount, since the pair is flagged only when both share the same value.
    /// </summary>
    public decimal Valor { get; set; }
    public string DescA { get; set; } = string.Empty;
    public string DescB { get; set; } = string.Empty;
    /// <summary>Indicador rápido: "Mesmo dia + mesmo valor" ou "Valor idêntico, data próxima (≤3 dias)".</summary>
    public string Motivo { get; set; } = string.Empty;
}

public class ItemSuspeitoDTO
{
    /// <summary>
    /// Decimal identifier serialized through the converter, as elsewhere for movement IDs.
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public DateTime Data { get; set; }
    public decimal Valor { get; set; }
    public string Desc { get; set; } = string.Empty;
    /// <summary>
    /// Short reason shown to the user for why the entry was flagged.
    /// </summary>
    public string Motivo { get; set; } = string.Empty;
}
