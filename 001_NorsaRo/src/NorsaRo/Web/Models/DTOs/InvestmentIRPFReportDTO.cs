/*
 * Groups investment data for one AnoCalendario into three lists, each initialized empty: assets
 * with their balances, incomes under exclusive taxation, and exempt incomes. Both income lists use
 * the same IRPFIncomeDTO type. InvestmentItemDTO adds no members to the API type it derives from,
 * so it behaves exactly like that type under this namespace.
 */
using NorsaRo.API.Models;

namespace NorsaRo.Web.Models.DTOs;

public class InvestmentIRPFReportDTO
{
    public int AnoCalendario { get; set; }
    public List<IRPFAssetDTO> BensEDireitos { get; set; } = new();
    public List<IRPFIncomeDTO> RendimentosTributacaoExclusiva { get; set; } = new();
    public List<IRPFIncomeDTO> RendimentosIsentos { get; set; } = new();
}

public class IRPFAssetDTO
{
    public short ContaId { get; set; }
    public string Descricao { get; set; } = string.Empty;
    public string Descriminacao { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Instituicao { get; set; } = string.Empty;
    public string? CNPJ { get; set; }
    public decimal Saldo { get; set; }
    /// <summary>
    /// Three balances sit on one row: Saldo plus separate previous-year and calendar-year values.
    /// </summary>
    public decimal SaldoAnoAnterior { get; set; }
    public decimal SaldoAnoCalendario { get; set; }
    public string? NumConta { get; set; }
    public string? Agencia { get; set; }
    public string? Codigo { get; set; }
}

/// <summary>
/// Um ativo da carteira (api/Investimentos/Asset/{id}), como a API o descreve.
/// </summary>
public class InvestmentItemDTO : NorsaRo.API.Models.InvestmentItemDTO
{
}
