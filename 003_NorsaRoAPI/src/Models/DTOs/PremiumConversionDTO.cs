/*
 * Admin view of premium conversion. It has headline user counts, a conversion rate and revenue
 * totals, plus four lists. The lists break these down by platform, name current premium users,
 * name free users as conversion candidates, and give monthly revenue history. The namespace is
 * file-scoped, so the using directive after it applies inside that namespace.
 */
namespace NorsaRo.API.Models.DTOs;

using NorsaRo.API.Services;

public class PremiumConversionDTO
{
    public int TotalUsuarios { get; set; }
    public int UsuariosAtivos { get; set; }
    public int UsuariosComContas { get; set; }
    public int UsuariosComMovimentacoes { get; set; }
    public int PremiumAtivos { get; set; }
    /// <summary>
    /// Rates here are double while money fields are decimal. Mixing them in arithmetic needs an
    /// explicit cast.
    /// </summary>
    public double TaxaConversao { get; set; }
    public decimal ReceitaMensal { get; set; }
    public decimal ReceitaUltimos30d { get; set; }
    public decimal ReceitaAcumulada { get; set; }

    public List<PremiumByPlatformItem> PorPlataforma { get; set; } = new();
    public List<PremiumUserItem> UsuariosPremium { get; set; } = new();
    public List<PremiumCandidateItem> CandidatosConversao { get; set; } = new();
    public List<EvolucaoMensalItem> EvolucaoReceita { get; set; } = new();
}

public class EvolucaoMensalItem
{
    public string Mes { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Mrr and ReceitaCaixa are separate figures for the same month, so each one is filled on its
    /// own and neither is derived from the other here.
    /// </summary>
    public decimal Mrr { get; set; }
    public decimal ReceitaCaixa { get; set; }
    public int AssinantesMensais { get; set; }
    public int AssinantesAnuais { get; set; }
    public int NovosAssinantes { get; set; }
}

public class PremiumByPlatformItem
{
    public string Plataforma { get; set; } = string.Empty;
    public int Total { get; set; }
    public int Premium { get; set; }
    public double TaxaConversao { get; set; }
}

public class PremiumUserItem
{
    public short UsuarioId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Plano { get; set; } = string.Empty;  // Mensal | Anual
    public string Plataforma { get; set; } = string.Empty;
    public DateTime? DataAssinatura { get; set; }
    public DateTime? Expiracao { get; set; }
    public bool UsaOpenFinance { get; set; }
    public int TotalMovimentacoes { get; set; }
}

public class PremiumCandidateItem
{
    public short UsuarioId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Plataforma { get; set; } = string.Empty;
    public int TotalMovimentacoes { get; set; }
    public int TotalContas { get; set; }
    public int Sessions30d { get; set; }
    public DateTime? UltimoLogin { get; set; }
}
