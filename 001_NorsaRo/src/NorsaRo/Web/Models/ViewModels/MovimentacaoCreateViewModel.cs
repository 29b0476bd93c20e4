/*
 * Form model for creating a transaction, with validation attributes on the required inputs,
 * dropdown data (accounts, categories, subcategories, invoice options) and related rows for
 * display. New instances default to today's date, one installment and type "D".
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using NorsaRo.Web.Models.DTOs;
using System.ComponentModel.DataAnnotations;

namespace NorsaRo.Web.Models.ViewModels
{
    public class MovimentacaoCreateViewModel
    {
        /// <summary>
        /// The Range below rejects anything under 0.01, so zero and negative amounts fail
        /// validation.
        /// </summary>
        [Required(ErrorMessage = "O valor é obrigatório")]
        [Range(0.01, double.MaxValue, ErrorMessage = "O valor deve ser maior que zero")]
        public decimal MovimentacaoValor { get; set; }

        /// <summary>
        /// The initializer runs per instance, so each new model gets the current local date at
        /// construction time.
        /// </summary>
        [Required(ErrorMessage = "A data é obrigatória")]
        [DataType(DataType.Date)]
        public DateTime MovimentacaoData { get; set; } = DateTime.Today;

        [Required(ErrorMessage = "A descrição é obrigatória")]
        public string MovimentacaoDesc { get; set; } = string.Empty;

        [Required(ErrorMessage = "A conta é obrigatória")]
        public short ContaId { get; set; }

        [Required(ErrorMessage = "A categoria é obrigatória")]
        public short CategoriaId { get; set; }

        public short? SubcategoriaId { get; set; }

        public short OwnerUsuarioId { get; set; }

        public string? MovimentacaoObs { get; set; }

        public bool MovimentacaoStatus { get; set; }

        public bool MovimentacaoDespfixa { get; set; }

        public DateTime? MovimentacaoDataFinalDespFixa { get; set; }

        /// <summary>
        /// Starts at 1, a single installment unless the form sends another value.
        /// </summary>
        public short MovimentacaoParcTot { get; set; } = 1;

        /// <summary>
        /// System.Text.Json reads and writes this id through IdentificadorDecimalJsonConverter
        /// instead of its default decimal handling.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
        public decimal MovimentacaoOrigemId { get; set; }

        [System.Text.Json.Serialization.JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
        public decimal? MovimentacaoOrigemTemplateId { get; set; }

        /// <summary>
        /// Nullable, so it stays null when the form sends no value.
        /// </summary>
        public int? FaturaMesAno { get; set; }

        public bool ForceCreate { get; set; }

        public string? MovimentacaoAnexo { get; set; }

        // Listas para as dropdowns
        public List<ContaDTO> Contas { get; set; } = new();
        public List<CategoriaDTO> Categorias { get; set; } = new();
        public List<SubcategoriaDTO> Subcategorias { get; set; } = new();

        // Transaction Type field
        public string TipoMovimentacao { get; set; } = "D"; // Default Expense

        // Faturas options for SelectList
        public List<SelectListItem> FaturaOptions { get; set; } = new();

        // Transações relacionadas (parcelas ou despesas fixas)
        public List<MovimentacaoDTO> RelatedTransactions { get; set; } = new();
    }
}
