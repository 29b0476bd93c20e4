/*
 * Filter inputs and results for the transaction report screen: date range, category, account,
 * subcategory and owner filters, boolean switches, free-text search and sort fields go in; matched
 * rows, period totals and dropdown lists come out.
 */
using System.ComponentModel.DataAnnotations;
using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.Models.ViewModels
{
    /// <summary>ViewModel para filtros de movimentações (tela /Movimentacao — reportes analíticos)</summary>
    public class MovimentacaoFilterViewModel
    {
        /// <summary>
        /// ApplyFormatInEditMode renders the date as yyyy-MM-dd inside inputs too, the format HTML
        /// date inputs accept.
        /// </summary>
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime? DataInicio { get; set; }

        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:yyyy-MM-dd}", ApplyFormatInEditMode = true)]
        public DateTime? DataFim { get; set; }

        public short? CategoriaId { get; set; }
        public short? ContaId { get; set; }
        /// <summary>
        /// Holds any number of ids bound from repeated form values; starts empty.
        /// </summary>
        public List<short> SubcategoriaIds { get; set; } = new();
        /// <summary>
        /// Nullable ids: null means the field was left unselected.
        /// </summary>
        public short? OwnerUsuarioId { get; set; }
        public bool IncluirCompartilhadas { get; set; } = false;
        public bool Status { get; set; } = false;  // false=todos, true=efetivados
        /// <summary>
        /// All switches start false, so a fresh filter has every option off.
        /// </summary>
        public bool ExcluirTransferencias { get; set; } = false;
        public bool MostrarDetalhesCartao { get; set; } = false;
        public bool SomenteEfetivados { get; set; } = false;
        public string? Descricao { get; set; }   // busca por texto livre
        public bool SomenteTransferencias { get; set; } = false;

        // Ordenação da tabela de resultados (toque no cabeçalho alterna esses campos)
        public string? SortColumn { get; set; }
        /// <summary>
        /// Both start null; the values are plain strings and nothing here checks them.
        /// </summary>
        public string? SortDirection { get; set; }

        // Resultados e Totais do Período
        public decimal TotalReceitas { get; set; }
        public decimal TotalDespesas { get; set; }
        public decimal SaldoPeriodo { get; set; }
        public decimal ReceitasConsolidadas { get; set; }
        public decimal ReceitasPendentes { get; set; }
        public decimal DespesasConsolidadas { get; set; }
        public decimal DespesasPendentes { get; set; }

        public List<MovimentacaoDTO> Resultados { get; set; } = new();
        public List<ContaDTO> Contas { get; set; } = new();
        public List<CategoriaDTO> Categorias { get; set; } = new();
        public List<SubcategoriaDTO> Subcategorias { get; set; } = new();
    }
}
