namespace NorsaRo.API.Models;

/// <summary>
/// Subscription plan; the price is kept in BillValores, not on the plan.
/// </summary>
public class Bill
{
    public short BillId { get; set; }

    public string BillNombre { get; set; } = null!;

    public string? BillIcone { get; set; }

    public bool BillStatus { get; set; }

    /// <summary>true = plano visível para usuários comuns; false = exclusivo para billing type 4 (Full Access)</summary>
    public bool IsPublic { get; set; } = true;

    /// <summary>Meses cobertos: 1=mensal, 6=semestral, 12=anual</summary>
    public short PeriodMonths { get; set; } = 1;

    /// <summary>ID do produto/SKU correspondente na Google Play Console (ex: "moneygenie_plus_monthly"). Null enquanto não configurado.</summary>
    public string? GoogleProductId { get; set; }

    /// <summary>Máximo de bancos Pluggy conectáveis neste plano (0 = sem Pluggy).</summary>
    public short MaxPluggyBancos { get; set; }

    /// <summary>
    /// The users subscribed to this plan.
    /// </summary>
    public virtual ICollection<BillUsuario> BillUsuarios { get; set; } = new List<BillUsuario>();

    public virtual ICollection<BillValor> BillValores { get; set; } = new List<BillValor>();
}
