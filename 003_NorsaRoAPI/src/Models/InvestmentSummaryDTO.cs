/*
 * Data shapes for the investment API: a portfolio summary built from per-account items and
 * allocation slices, per-contribution detail, month-by-month simulation output and its request,
 * reference rates, income-tax brackets, product rules, a yearly tax-return report and a product
 * comparison. RendimentoPercentual is the only value computed here; every other value is filled in
 * by whoever builds the object. List properties start empty, so an unset list serialises as []
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models
{
    /// <summary>
    /// Portfolio totals. Items holds entries each tied to a ContaId, and the two allocation lists
    /// split the holdings by product and by indexer.
    /// </summary>
    public class InvestmentSummaryDTO
    {
        public decimal PatrimonioBruto { get; set; }
        public decimal PatrimonioLiquido { get; set; }
        public decimal TotalRendimentoBruto { get; set; }
        public decimal TotalRendimentoLiquido { get; set; }

        public List<InvestmentItemDTO> Items { get; set; } = new();

        public List<InvestmentAllocationDTO> AlocacaoProduto { get; set; } = new();
        public List<InvestmentAllocationDTO> AlocacaoIndexador { get; set; } = new();
    }

    public class InvestmentItemDTO
    {
        public int ContaId { get; set; }
        public string Nome { get; set; } = null!;

        public string? Produto { get; set; }                // CDB, LCI, TD, ...
        public string? Indexador { get; set; }              // CDI, IPCA, PRE...
        public decimal TaxaPct { get; set; }                // % CDI ou taxa fixada

        public decimal SaldoPrincipal { get; set; }         // Soma de aportes Entrada (principal investido)
        public decimal RendimentoBruto { get; set; }        // Saldo atual - Principal
        public decimal IR { get; set; }                     // Imposto de Renda
        public decimal IOF { get; set; }                    // IOF (se regaste < 30 dias)
        public decimal RendimentoLiquido { get; set; }      // Rendimento bruto - IR - IOF
        public decimal SaldoLiquido { get; set; }           // SaldoPrincipal + RendimentoLiquido

        /// <summary>
        /// Computed on each read and never stored: gross yield over principal as a percentage, and
        /// 0 when principal is zero or negative, so there is no division by zero. Example:
        /// principal 1000 and gross yield 50 give (50 / 1000) * 100 = 5.
        /// </summary>
        public decimal RendimentoPercentual => SaldoPrincipal > 0 ? (RendimentoBruto / SaldoPrincipal) * 100 : 0;

        public DateTime? DataInicio { get; set; }           // Primeiro aporte
        public DateTime? Vencimento { get; set; }
        public string? BancoNome { get; set; }
        public string LogoUrl { get; set; } = null!;
        public int Dias { get; set; }

        /// <summary>
        /// Nullable, unlike the other lists here, so the per-contribution breakdown can be left out
        /// entirely.
        /// </summary>
        public List<AporteDetalheDTO>? Aportes { get; set; }
    }

    /// <summary>
    /// Breakdown of one contribution within an item, with its own Dias count, so taxes can follow
    /// the age of each contribution rather than one age for the whole account.
    /// </summary>
    public class AporteDetalheDTO
    {
        public DateTime Data { get; set; }
        public decimal Valor { get; set; }
        public int Dias { get; set; }
        public decimal RendimentoBruto { get; set; }
        public decimal IR { get; set; }
        public decimal IOF { get; set; }
        public decimal RendimentoLiquido { get; set; }
        public decimal SaldoLiquido { get; set; }
    }

    /// <summary>
    /// One allocation slice. Neither Value nor Percentage is derived here, so the builder has to
    /// keep Percentage consistent with Value and the total.
    /// </summary>
    public class InvestmentAllocationDTO
    {
        public string Label { get; set; } = null!;
        public decimal Value { get; set; }           // Valor em R$
        public decimal Percentage { get; set; }      // % do total
    }

    /// <summary>
    /// Totals of a simulation, with Meses holding the month-by-month rows.
    /// </summary>
    public class SimulationResultDTO
    {
        public decimal TotalInvestido { get; set; }
        public decimal TotalRendimentoBruto { get; set; }
        public decimal TotalIR { get; set; }
        public decimal TotalIOF { get; set; }
        public decimal TotalRendimentoLiquido { get; set; }
        public decimal ValorFinalBruto { get; set; }
        public decimal ValorFinalLiquido { get; set; }

        public List<SimulationMonthDTO> Meses { get; set; } = new();
    }

    public class SimulationMonthDTO
    {
        public int Mes { get; set; }
        public decimal SaldoInicial { get; set; }
        public decimal Aporte { get; set; }
        public decimal RendimentoBruto { get; set; }
        public decimal SaldoBruto { get; set; }
        public decimal IR { get; set; }
        public decimal IOF { get; set; }
        public decimal SaldoLiquido { get; set; }
    }

    /// <summary>
    /// Input to a simulation. Example: ValorInicial 1000, AporteMensal 100 and Meses 12 put in 1000
    /// + 12 * 100 = 2200 if one contribution falls in each month.
    /// </summary>
    public class InvestmentSimulationRequestDTO
    {
        public decimal ValorInicial { get; set; }
        public decimal AporteMensal { get; set; }
        public int Meses { get; set; }
        public string? Produto { get; set; }                // CDB, LCI, TD, etc
        public string? Indexador { get; set; }              // CDI, IPCA, PRE
        public decimal TaxaPct { get; set; }                // % do indexador (ex: 100.0 para 100% CDI)
        public decimal? TaxaPre { get; set; }               // Taxa pre fixada anual (ex: 12.5%)
    }

    /// <summary>
    /// Same fields as the InvestimentoTaxaReferencia entity without UpdatedAt, IsDeleted and
    /// SyncId, so those fields do not appear in responses built from it.
    /// </summary>
    public class InvestimentoTaxaReferenciaDTO
    {
        public int TaxaId { get; set; }
        public string TaxaIndexador { get; set; } = null!;
        public int TaxaMesAno { get; set; }
        public decimal TaxaAnual { get; set; }
        public decimal? TaxaMensal { get; set; }
        public decimal? TaxaDiaria { get; set; }
        public DateTime DataAtualizacao { get; set; }
    }

    /// <summary>
    /// One progressive income-tax bracket. Under the usual table rule, tax = base * Aliquota -
    /// ParcelaDeduzir; with illustrative values of base 3000, Aliquota 0.075 and ParcelaDeduzir
    /// 150, that is 225 - 150 = 75.
    /// </summary>
    public class IRPFTabelaProgressivaDTO
    {
        public int FaixaId { get; set; }
        public int AnoVigencia { get; set; }
        public int FaixaOrdem { get; set; }
        public decimal LimiteInferior { get; set; }
        public decimal LimiteSuperior { get; set; }
        public decimal Aliquota { get; set; }        // ex: 0.075
        public decimal ParcelaDeduzir { get; set; }
    }

    /// <summary>
    /// Client-facing subset of InvestimentoProdutoRegra that leaves out, among others, IOF exempt
    /// days, the come-cotas rate and period, the guarantee, liquidity and tax-return fields, Ativo
    /// and the sync fields.
    /// </summary>
    public class InvestmentProductRegraDTO
    {
        public int ProdutoRegraId { get; set; }
        public string ProdutoCodigo { get; set; } = null!;
        public string ProdutoNome { get; set; } = null!;
        public string ProdutoGrupo { get; set; } = null!;
        public string? IndexadoresPermitidos { get; set; }
        public string? IndexadorPadrao { get; set; }
        public string IRTipo { get; set; } = null!;
        public decimal? IRAliquotaFixa { get; set; }
        public string? IRTabelaRegressiva { get; set; }
        public bool IOFAplicavel { get; set; }
        public bool ComeCotasAplicavel { get; set; }
        public string? Emoji { get; set; }
        public string? CorHex { get; set; }
        public int Ordem { get; set; }
    }

    /// <summary>
    /// Report for one calendar year, split like the annual return into assets and rights,
    /// exclusively taxed income and exempt income.
    /// </summary>
    public class InvestmentIRPFReportDTO
    {
        public int AnoCalendario { get; set; }
        public List<IRPFAssetDTO> BensEDireitos { get; set; } = new();
        public List<IRPFIncomeDTO> RendimentosTributacaoExclusiva { get; set; } = new();
        public List<IRPFIncomeDTO> RendimentosIsentos { get; set; } = new();
    }

    /// <summary>
    /// Carries both a prior-year and current-year balance pair and a single Saldo with account
    /// details, so a consumer should read whichever set the builder filled.
    /// </summary>
    public class IRPFAssetDTO
    {
        public string Descriminacao { get; set; } = null!;
        public string? Instituicao { get; set; }
        public decimal SaldoAnoAnterior { get; set; }
        public decimal SaldoAnoCalendario { get; set; }
        
        public string Codigo { get; set; } = null!;
        /// <summary>
        /// A short here but an int in InvestmentItemDTO, so an account id above 32767 would wrap if
        /// cast into this field.
        /// </summary>
        public short ContaId { get; set; }
        public string Descricao { get; set; } = null!;
        public string Tipo { get; set; } = null!;
        public string? CNPJ { get; set; }
        public decimal Saldo { get; set; }
        public string? NumConta { get; set; }
        public string? Agencia { get; set; }
    }

    public class IRPFIncomeDTO
    {
        public string FontePagadora { get; set; } = null!;
        public string? CNPJ { get; set; }
        public string Descricao { get; set; } = null!;
        public decimal Valor { get; set; }
    }

    /// <summary>
    /// Comparison of several products for the same ValorInicial and Meses.
    /// </summary>
    public class InvestmentComparisonDTO
    {
        public decimal ValorInicial { get; set; }
        public int Meses { get; set; }
        public List<ComparisonItemDTO> Resultados { get; set; } = new();
    }

    public class ComparisonItemDTO
    {
        public string Nome { get; set; } = null!;
        public string Produto { get; set; } = null!;
        public decimal TaxaPct { get; set; }
        public string Indexador { get; set; } = null!;
        public decimal ValorFinalBruto { get; set; }
        public decimal ValorFinalLiquido { get; set; }
        public decimal RendimentoLiquidoTotal { get; set; }
        public decimal AliquotaMedia { get; set; }
        public decimal TaxaEquivalenteIsenta { get; set; }
        /// <summary>
        /// Set by the builder; nothing here limits it to a single item in Resultados.
        /// </summary>
        public bool IsVencedor { get; set; }
    }
}
