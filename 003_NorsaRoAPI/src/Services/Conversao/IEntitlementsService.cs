using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// O que o usuário pode ter/usar no momento: contas, cartões e funcionalidades. Deriva o estado
/// REAL do trial/assinatura e aplica os limites do Plano. A resposta da consulta é SEMPRE
/// destravada: um limite zerado aqui nunca apaga dado de quem estourou o trial.
/// </summary>
public interface IEntitlementsService
{
    /// <summary>Calcula o pacote de permissões do usuário.</summary>
    Task<Entitlements> GetAsync(int usuarioId, CancellationToken ct = default);

    /// <summary>Concede o trial Premium ao usuário recém-criado. No-op se já teve um.</summary>
    Task ConcederTrialAsync(int usuarioId, CancellationToken ct = default);
}

/// <summary>
/// Immutable result of GetAsync; limits use Ilimitado as a sentinel instead of null.
/// </summary>
public sealed record Entitlements
{
    /// <summary>Valor que significa SEM limite.</summary>
    public const int Ilimitado = int.MaxValue;

    /// <summary>Plano efetivo do usuário.</summary>
    public required PlanoEfetivo Plano { get; init; }

    /// <summary>Nome do plano efetivo.</summary>
    public required string PlanoNome { get; init; }

    /// <summary>TRUE se paga Premium ativo (assinatura válida).</summary>
    public required bool IsPremiumPago { get; init; }

    /// <summary>TRUE se o efetivo é Premium por trial de tempo (não pago ainda).</summary>
    public required bool IsTrial { get; init; }

    /// <summary>Teto de contas. <see cref="Ilimitado"/> = sem limite.</summary>
    public required int ContasMax { get; init; }

    /// <summary>Teto de cartões. <see cref="Ilimitado"/> = sem limite.</summary>
    public required int CartoesMax { get; init; }

    /// <summary>Vínculos Open Finance permitidos.</summary>
    public required int OpenFinanceMax { get; init; }

    /// <summary>Se pode usar funcionalidade de IA.</summary>
    public required bool AiEnabled { get; init; }

    /// <summary>Se pode usar funcionalidades Premium.</summary>
    public required bool PremiumFeatures { get; init; }

    /// <summary>Fim do trial Premium (UTC), ou null.</summary>
    public DateTime? TrialEndsAt { get; init; }

    /// <summary>Dias restantes do trial. Null se não há trial.</summary>
    public int? TrialDiasRestantes { get; init; }

    /// <summary>TRUE se o usuário já teve/tem um trial (não vale 2x).</summary>
    public required bool JaTeveTrial { get; init; }

    /// <summary>TRUE se o trial existiu mas já venceu.</summary>
    public required bool TrialExpirado { get; init; }

    /// <summary>Fim da assinatura paga, ou null.</summary>
    public DateTime? AssinaturaExpiraEm { get; init; }

    /// <summary>Se o usuário já ganhou o trial de Open Finance.</summary>
    public required bool TrialOpenFinanceConcedido { get; init; }

    /// <summary>
    /// Unlimited only when the value equals Ilimitado exactly; any other large number still counts
    /// as a limit.
    /// </summary>
    public bool ContasIlimitadas => ContasMax == Ilimitado;
    public bool CartoesIlimitados => CartoesMax == Ilimitado;
}
