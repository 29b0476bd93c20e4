/*
 * Defines the data shapes for a monthly financial report export. A single report object carries
 * the period, its totals and four detail lists. Small row types describe categories, account
 * balances, days and transactions, and a request body carries an optional password, TOTP code and
 * date range.
 */
using Microsoft.AspNetCore.Http;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

public class MonthlyReportExportDTO
{
    /// <summary>
    /// Strings default to empty rather than null, so an unfilled report still serializes with text
    /// fields present.
    /// </summary>
    public string Titulo { get; set; } = "";
    public int Ano { get; set; }
    public int Mes { get; set; }
    public string MesNome { get; set; } = "";
    public DateTime PeriodoInicio { get; set; }
    public DateTime PeriodoFim { get; set; }
    public DateTime GeradoEm { get; set; }
    public decimal TotalEntradas { get; set; }
    public decimal TotalSaidas { get; set; }
    public decimal Resultado { get; set; }
    public int TotalTransacoes { get; set; }
    /// <summary>
    /// Lists start empty rather than null, so a month with no activity serializes as empty arrays.
    /// </summary>
    public List<ReportCategoryDTO> CategoriasDespesas { get; set; } = new();
    public List<ReportAccountBalanceDTO> SaldosContas { get; set; } = new();
    public List<ReportDailyDTO> TimelineDiaria { get; set; } = new();
    public List<ReportTransactionDTO> Transacoes { get; set; } = new();
}

public class ReportCategoryDTO
{
    public short CategoriaId { get; set; }
    public string CategoriaNome { get; set; } = "";
    public decimal Total { get; set; }
    public decimal Percentual { get; set; }
    public int Transacoes { get; set; }
}

public class ReportAccountBalanceDTO
{
    public short ContaId { get; set; }
    public string ContaNome { get; set; } = "";
    public string ContaTipo { get; set; } = "";
    public decimal Saldo { get; set; }
}

public class ReportDailyDTO
{
    public DateTime Data { get; set; }
    public decimal Entradas { get; set; }
    public decimal Saidas { get; set; }
    public int Transacoes { get; set; }
}

public class ReportTransactionDTO
{
    public DateTime Data { get; set; }
    public string Descricao { get; set; } = "";
    public string Conta { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Subcategoria { get; set; } = "";
    public decimal Valor { get; set; }
}

/// <summary>
/// Every member is nullable, so a body that omits credentials or either date binds those members as
/// null, and defaults are left to the code that uses it.
/// </summary>
public class ExportRequestDTO
{
    public string? Senha { get; set; }
    public string? Totp { get; set; }
    public DateTime? DataInicio { get; set; }
    public DateTime? DataFim { get; set; }
}
