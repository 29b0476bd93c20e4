using Microsoft.Extensions.Options;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Billing;

public interface IBillingConflictDetector
{
    /// <summary>
    /// Chamado após ativar assinatura MP. Detecta IAP ativa em paralelo.
    /// </summary>
    Task DetectAfterMpActivationAsync(short userId, BillUsuario newMpSub, CancellationToken ct = default);
    /// <summary>
    /// Chamado após ingestar assinatura IAP. Detecta MP ativa em paralelo.
    /// </summary>
    Task DetectAfterIapActivationAsync(short userId, BillUsuario newIapSub, CancellationToken ct = default);
    /// <summary>
    /// Chamado quando o usuário abre o app Mobile e existe assinatura MP ativa em outro email —
    /// lembra da dupla cobrança silenciosa.
    /// </summary>
    Task SendDoubleChargeReminderAsync(short userId, BillUsuario renewedIapSub, CancellationToken ct = default);
}
