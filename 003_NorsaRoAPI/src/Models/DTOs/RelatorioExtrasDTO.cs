/*
 * Plain property bags with no logic: RelatorioExtrasDTO is the root and nests the item classes
 * below it, either as lists or as two optional single objects (Investimentos, ProximoMes). Every
 * list property starts as an empty list, so a new root serializes with empty arrays rather than
 * null and can be filled with Add without a null check. String properties start as empty strings.
 * Money values are decimal while the Pct-named fields are double, so combining them in C# needs an
 * explicit cast. No type here shares state with another or needs calls in any order.
 */
namespace NorsaRo.API.Models.DTOs
{
    public class RelatorioExtrasDTO
    {
        public List<string> NotaMotivos { get; set; } = new();
        public int NotaDoMes { get; set; }
        public decimal TotalTarifas { get; set; }
        public decimal TotalAssinaturas { get; set; }
        /// <summary>
        /// Declared double while the totals beside it are decimal; C# has no implicit conversion
        /// between the two, so any arithmetic mixing them needs a cast.
        /// </summary>
        public double TaxaPoupancaPct { get; set; }
        public List<AssinaturaItem> Assinaturas { get; set; } = new();
        public List<AnomaliaItem> Anomalias { get; set; } = new();
        public List<DuplicataItem> Duplicatas { get; set; } = new();
        public List<TarifaItem> Tarifas { get; set; } = new();
        public List<VariacaoCategoriaItem> VariacoesCategoria { get; set; } = new();
        public List<NotaHistoricoItem> NotasHistorico { get; set; } = new();
        public List<ParcelaFuturaItem> ParcelasFuturas { get; set; } = new();
        public List<OrcamentoResumoItem> Orcamento { get; set; } = new();
        public List<MetaResumoMesItem> Metas { get; set; } = new();
        /// <summary>
        /// Nullable and not initialized, unlike the lists, so it stays null, and serializes as
        /// null, until a caller assigns it; readers must check before use.
        /// </summary>
        public InvestimentoResumoMesItem? Investimentos { get; set; }
        public ProximoMesItem? ProximoMes { get; set; }
    }

    public class NotaHistoricoItem
    {
        public string MesLabel { get; set; } = "";
        public int Nota { get; set; }
    }

    public class ParcelaFuturaItem
    {
        public string MesLabel { get; set; } = "";
        public decimal Total { get; set; }
        public int Quantidade { get; set; }
    }

    public class OrcamentoResumoItem
    {
        public string Categoria { get; set; } = "";
        public decimal Planejado { get; set; }
        public decimal Gasto { get; set; }
        public double Pct { get; set; }
    }

    public class MetaResumoMesItem
    {
        public string Nome { get; set; } = "";
        public decimal ValorAtual { get; set; }
        public decimal ValorAlvo { get; set; }
        public double ProgressoPct { get; set; }
        public decimal AporteNoMes { get; set; }
        public decimal AporteEsperado { get; set; }
    }

    public class InvestimentoResumoMesItem
    {
        public decimal Patrimonio { get; set; }
        public decimal AportesMes { get; set; }
        public decimal RendimentoEstimado { get; set; }
    }

    public class ProximoMesItem
    {
        public string MesLabel { get; set; } = "";
        public decimal SaldoProjetado { get; set; }
        public decimal TotalFixas { get; set; }
        /// <summary>
        /// Starts empty, so an instance with no items assigned still carries a non-null list.
        /// </summary>
        public List<FixaProximaItem> Fixas { get; set; } = new();
    }

    public class FixaProximaItem
    {
        public string Descricao { get; set; } = "";
        public decimal Valor { get; set; }
        public int Dia { get; set; }
    }

    public class AssinaturaItem
    {
        public string Descricao { get; set; } = "";
        public decimal ValorAtual { get; set; }
        public decimal ValorAnterior { get; set; }
        public int MesesSeguidos { get; set; }
        /// <summary>
        /// Both flags default to false when not set or absent from input JSON.
        /// </summary>
        public bool Aumentou { get; set; }
        public bool Nova { get; set; }
    }

    public class AnomaliaItem
    {
        public string Categoria { get; set; } = "";
        public decimal GastoMes { get; set; }
        public decimal MediaAnterior { get; set; }
    }

    public class DuplicataItem
    {
        public string Descricao { get; set; } = "";
        public decimal Valor { get; set; }
        public int Ocorrencias { get; set; }
        public string Datas { get; set; } = "";
    }

    public class VariacaoCategoriaItem
    {
        public string Categoria { get; set; } = "";
        public decimal Atual { get; set; }
        public decimal Anterior { get; set; }
        public decimal Diferenca { get; set; }
    }
}
