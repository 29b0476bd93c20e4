/*
 * Admin dashboard data about premium conversion. It holds headline user and revenue figures and
 * four lists: by platform, current premium users, conversion candidates and monthly revenue
 * evolution. Every list starts empty, and no figure is computed here.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.Web.Models.DTOs;

public class PremiumConversionDTO
{
    public int TotalUsuarios { get; set; }
    public int UsuariosAtivos { get; set; }
    public int UsuariosComContas { get; set; }
    public int UsuariosComMovimentacoes { get; set; }
    public int PremiumAtivos { get; set; }
    /// <summary>
    /// A double stored as given; 50 premium out of 1000 users is 0.05 as a fraction or 5 as a
    /// percent, and this class does not fix which.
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
    public string Mes            { get; set; } = string.Empty;  // "2025-01"
    public string Label          { get; set; } = string.Empty;  // "Jan/25"
    /// <summary>
    /// Mrr and ReceitaCaixa are kept as separate values for each month, with subscriber counts
    /// split into monthly, annual and new.
    /// </summary>
    public decimal Mrr           { get; set; }
    public decimal ReceitaCaixa  { get; set; }
    public int AssinantesMensais { get; set; }
    public int AssinantesAnuais  { get; set; }
    public int NovosAssinantes   { get; set; }
}

public class PremiumByPlatformItem
{
    public string Plataforma { get; set; } = string.Empty;
    public int Total { get; set; }
    public int Premium { get; set; }
    public double TaxaConversao { get; set; }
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
    /// <summary>
    /// Nullable, so a candidate with no recorded login can still be listed.
    /// </summary>
    public DateTime? UltimoLogin { get; set; }
}
