/*
 * Bank-usage statistics: overall counts and the Open Finance share, plus three rankings of
 * BankRankingItem. Each ranking list starts empty.
 */
namespace NorsaRo.API.Models.DTOs;

public class BankAnalyticsDTO
{
    public int TotalBancosUsados { get; set; }
    public int TotalConexoesPluggy { get; set; }
    public double PctContasComOpenFinance { get; set; }
    public List<BankRankingItem> RankingBancos { get; set; } = [];
    public List<BankRankingItem> RankingPluggy { get; set; } = [];
    public List<BankRankingItem> BancosPopularesSemPluggy { get; set; } = [];
}

public class BankRankingItem
{
    public string BancoNome { get; set; } = string.Empty;
    public int TotalContas { get; set; }
    public int TotalUsuarios { get; set; }
    public int ConexoesPluggy { get; set; }
    public bool PluggyHabilitado { get; set; }
}
