/*
 * Builds a user's entitlements from the last snapshot of rights received from the cloud; GetAsync
 * and GetManyAsync both go through Montar, one call per distinct user. With a snapshot, each field
 * is read from it with a local default when absent. Without one, SemVinculo grants unlimited local
 * use with Open Finance at 0, and logs only when the account store says the profile is linked.
 * Nothing is awaited; results are wrapped in completed tasks.
 */
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Direitos do app local: usa o último retrato dos direitos recebido da nuvem.
/// Sem retrato, libera o uso local e deixa o Open Finance em 0.
/// </summary>
public sealed class LocalEntitlementService : IEntitlementService
{
    private readonly IDireitoNuvemStore _retratos;
    private readonly IContaNuvemStore _vinculos;
    private readonly ILogger<LocalEntitlementService> _logger;

    public const int DiasDeGraca = 45;

    public LocalEntitlementService(
        IDireitoNuvemStore retratos,
        IContaNuvemStore vinculos,
        ILogger<LocalEntitlementService> logger)
    {
        _retratos = retratos;
        _vinculos = vinculos;
        _logger = logger;
    }

    public Task<Entitlements> GetAsync(short usuarioId, CancellationToken ct = default)
        => Task.FromResult(Montar(usuarioId));

    public Task<IReadOnlyDictionary<short, Entitlements>> GetManyAsync(
        IReadOnlyCollection<short> usuarioIds, CancellationToken ct = default)
    {
        // Distinct keeps ToDictionary from throwing on repeated ids, so [3, 3, 5] yields two
        // entries.
        var resultado = usuarioIds
            .Distinct()
            .ToDictionary(id => id, Montar);
        return Task.FromResult<IReadOnlyDictionary<short, Entitlements>>(resultado);
    }

    private Entitlements Montar(short usuarioId)
    {
        var retrato = _retratos.Ler(usuarioId);
        // Limit reader: a missing or null field falls back to the given default, and any negative
        // value means unlimited, e.g. contasMax -1 becomes int.MaxValue while an absent contasMax
        // becomes 2.
        int Teto(string nome, int padrao)
        {
            // The null-forgiving operator holds only because Teto is called after the null check
            // below returns early.
            var t = retrato!.Campo<int?>(nome, null) ?? padrao;
            return t >= 0 ? t : int.MaxValue;
        }

        // Com retrato (já esteve logado) fica com o que a nuvem disse da última vez —
        // inclusive o trial. Sem retrato, mantém o comportamento antigo de liberar
        // tudo: é o binário pago sem nuvem.
        if (retrato is null)
            return SemVinculo(_vinculos.Existe(usuarioId));

        // A snapshot without "plano" is treated as FREE, which PlanoDoNome maps to the Free plan.
        var nomePlano = retrato.Campo<string>("plano", null) ?? "FREE";
        return new Entitlements
        {
            Plano = PlanoDoNome(nomePlano),
            PlanoNome = nomePlano,
            IsPremiumPago = retrato.Campo("isPremiumPago", false),
            IsTrial = retrato.Campo("isTrial", false),
            ContasMax = Teto("contasMax", 2),
            CartoesMax = Teto("cartoesMax", 1),
            OpenFinanceMax = Teto("openFinanceMax", 0),
            AiEnabled = retrato.Campo("aiEnabled", false),
            PremiumFeatures = retrato.Campo("premiumFeatures", false),
            TrialEndsAt = retrato.Campo<DateTime?>("trialEndsAt", null),
            TrialDiasRestantes = retrato.Campo<int?>("trialDiasRestantes", null),
            JaTeveTrial = retrato.Campo("jaTeveTrial", false),
            TrialExpirado = retrato.Campo("trialExpirado", false),
            AssinaturaExpiraEm = retrato.Campo<DateTime?>("assinaturaExpiraEm", null),
            TrialOpenFinanceConcedido = retrato.Campo("trialOpenFinanceConcedido", false),
        };
    }

    private Entitlements SemVinculo(bool tinhaVinculo)
    {
        if (tinhaVinculo)
            _logger.LogInformation(
                "[DIREITOS] perfil vinculado mas sem retrato; liberando o local e deixando Open Finance em 0 " +
                "ate a primeira conversa com a nuvem");

        return new Entitlements
        {
            Plano = PlanoEfetivo.Premium,
            PlanoNome = "LOCAL",
            IsPremiumPago = false,
            IsTrial = false,
            ContasMax = int.MaxValue,
            CartoesMax = int.MaxValue,
            OpenFinanceMax = 0,
            AiEnabled = true,
            PremiumFeatures = true,
            JaTeveTrial = false,
            TrialExpirado = false,
            TrialOpenFinanceConcedido = false,
        };
    }

    /// <summary>
    /// Matching ignores case; any unrecognised name, e.g. "GOLD", maps to Premium, while PlanoNome
    /// above keeps the raw text.
    /// </summary>
    private static PlanoEfetivo PlanoDoNome(string nome) => nome.ToUpperInvariant() switch
    {
        "TRIAL" => PlanoEfetivo.Trial,
        "PREMIUM" => PlanoEfetivo.Premium,
        "PREMIUM+" => PlanoEfetivo.PremiumPlus,
        "PREMIUM_PRO" => PlanoEfetivo.PremiumPro,
        "FREE" => PlanoEfetivo.Free,
        _ => PlanoEfetivo.Premium,
    };
}
