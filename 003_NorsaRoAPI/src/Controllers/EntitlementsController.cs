/*
 * Returns the signed-in user's plan and trial status as a single DTO for the client. Status gets
 * the user ID from the claims and asks the entitlement service for the user's plan data. It then
 * asks the trial service for the configured trial length and copies both results into
 * EntitlementsStatusDTO. Unlimited counts are translated into the client's -1 convention on the
 * way out.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class EntitlementsController : ControllerBase
{
    private readonly IEntitlementService _entitlements;
    private readonly ITrialService _trials;

    public EntitlementsController(IEntitlementService entitlements, ITrialService trials)
    {
        _entitlements = entitlements;
        _trials = trials;
    }

    /// <summary>
    /// Uses the "UsuarioId" claim first and falls back to the standard NameIdentifier claim. A
    /// missing or unparsable value yields 0, so a real ID of 0 cannot be told apart from no user.
    /// </summary>
    private short GetUsuarioId()
    {
        var claim = User.FindFirst("UsuarioId")?.Value
                   ?? User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        return short.TryParse(claim, out var id) ? id : (short)0;
    }

    /// <summary>
    /// Retorna o status de entitlement do usuário autenticado: plano atual,
    /// features disponíveis, limites efetivos e info de trial (se ativo).
    /// </summary>
    [HttpGet("status")]
    public async Task<IActionResult> Status(CancellationToken ct)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        // The two service calls run one after the other and share the request's cancellation
        // token.
        var ent = await _entitlements.GetAsync(usuarioId, ct);
        var diasTotais = await _trials.DiasConfiguradosAsync(ct);

        return Ok(new EntitlementsStatusDTO
        {
            Plano = ent.PlanoNome,
            IsPremium = ent.IsPremiumPago,
            IsTrial = ent.IsTrial,
            HasPremiumFeatures = ent.PremiumFeatures,
            AiEnabled = ent.AiEnabled,
            ContasMax = Externo(ent.ContasMax),
            CartoesMax = Externo(ent.CartoesMax),
            OpenFinanceMax = ent.OpenFinanceMax,
            TrialEndsAt = ent.TrialEndsAt,
            DiasRestantes = ent.TrialDiasRestantes,
            JaTeveTrial = ent.JaTeveTrial,
            TrialExpirado = ent.TrialExpirado,
            TrialOpenFinanceConcedido = ent.TrialOpenFinanceConcedido,
            AssinaturaExpiraEm = ent.AssinaturaExpiraEm,
            TrialDiasTotais = diasTotais,
        });
    }

    // -1 = ilimitado (espelha o que o frontend espera)
    private static int Externo(int limite)
        => limite == int.MaxValue ? -1 : limite;
}

/// <summary>
/// Response shape for the status endpoint. The "FREE" default for Plano only applies when the DTO
/// is built without it, because Status always sets Plano from the entitlement's plan name.
/// </summary>
public class EntitlementsStatusDTO
{
    public string Plano { get; set; } = "FREE";
    public bool IsPremium { get; set; }
    public bool IsTrial { get; set; }
    public bool HasPremiumFeatures { get; set; }
    public bool AiEnabled { get; set; }
    public int ContasMax { get; set; }
    public int CartoesMax { get; set; }
    public int OpenFinanceMax { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public int? DiasRestantes { get; set; }
    public bool JaTeveTrial { get; set; }
    public bool TrialExpirado { get; set; }
    public bool TrialOpenFinanceConcedido { get; set; }
    public DateTime? AssinaturaExpiraEm { get; set; }
    /// <summary>Duração total (em dias) do próximo trial.</summary>
    public int TrialDiasTotais { get; set; }
}
