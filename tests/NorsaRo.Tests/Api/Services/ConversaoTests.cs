/*
 * Checks the entitlement and trial services resolved from one scope. A new user reads as Trial
 * with AI on but not paid premium. A second trial grant is refused with JA_TEVE_TRIAL. Once the
 * trial row's end is moved into the past, the user falls to Free, the trial shows as expired and
 * the paywall blocks AI.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Data;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.Tests.Api.Services;

/// <summary>Trial and entitlement rules behind the paywall.</summary>
public class ConversaoTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public ConversaoTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Usuario_novo_esta_em_trial_e_so_ganha_um()
    {
        await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        using var scope = _api.Services.CreateScope();
        var sp = scope.ServiceProvider;

        var ent = await sp.GetRequiredService<IEntitlementService>().GetAsync(uid);
        Assert.Equal(PlanoEfetivo.Trial, ent.Plano);
        Assert.True(ent.AiEnabled);
        Assert.False(ent.IsPremiumPago);

        var trials = sp.GetRequiredService<ITrialService>();
        var primeiro = await trials.GrantAsync(uid, "TESTE");
        // The same user and source again; the first grant succeeded, so this one is refused.
        var segundo = await trials.GrantAsync(uid, "TESTE");
        Assert.True(primeiro.Granted);
        Assert.False(segundo.Granted);
        Assert.Equal("JA_TEVE_TRIAL", segundo.Reason);
    }

    [Fact]
    public async Task Trial_vencido_sem_plano_pago_cai_no_gratuito_e_a_ia_fica_fechada()
    {
        await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        using var scope = _api.Services.CreateScope();
        var sp = scope.ServiceProvider;
        await sp.GetRequiredService<ITrialService>().GrantAsync(uid, "TESTE");

        var db = sp.GetRequiredService<AlvaVanContext>();
        // SingleAsync expects exactly one trial row for the user after the grant.
        var trial = await db.UsuarioTrials.SingleAsync(t => t.UsuarioId == uid);
        // The window is pushed back so that its end is one day before UtcNow, which makes the
        // trial expired now.
        trial.TrialStartedAt = DateTime.UtcNow.AddDays(-30);
        trial.TrialEndsAt = DateTime.UtcNow.AddDays(-1);
        await db.SaveChangesAsync();

        var ent = await sp.GetRequiredService<IEntitlementService>().GetAsync(uid);
        Assert.Equal(PlanoEfetivo.Free, ent.Plano);
        Assert.True(ent.TrialExpirado);
        Assert.False(ent.AiEnabled);
        Assert.False((await sp.GetRequiredService<IPaywallResponses>().CheckAiAsync(uid)).Allowed);
    }
}
