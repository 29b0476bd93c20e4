using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.Models.ViewModels
{
    /// <summary>
    /// Formulário de banco (admin). IconFile é o upload do ícone; IconBase64 mostra o atual.
    /// As listas Formatos/Csv/AiPrompt são a configuração de importação de conta corrente (CC)
    /// e de cartão (CR).
    /// </summary>
    public class BancoViewModel
    {
        /// <summary>
        /// Zero on a new record; the form posts it back so an edit targets the same bank.
        /// </summary>
        public short BancoId { get; set; }

        [Required(ErrorMessage = "O nome é obrigatório")]
        [Display(Name = "Nome")]
        public string BancoNome { get; set; } = string.Empty;
        /// <summary>
        /// Starts true so a newly created bank is active unless the admin unticks it.
        /// </summary>
        public bool BancoStatus { get; set; } = true;
        public bool BancoPadrao { get; set; }
        public int? BancoRanking { get; set; }
        public bool BancoPluggyHabilitado { get; set; }
        public int? PluggyConnectorId { get; set; }
        public int? PluggyConnectorIdPJ { get; set; }
        public string? BancoCNPJ { get; set; }
        public string? LogoUrl { get; set; }
        public short? BancoImportacaoTipo { get; set; }
        public string? BancoPrompt { get; set; }
        public string? BancoLlmProvider { get; set; }
        /// <summary>
        /// Present only when a new icon is uploaded; IconBase64 carries the current icon for
        /// display and is not the upload.
        /// </summary>
        public IFormFile? IconFile { get; set; }
        public string? IconBase64 { get; set; }
        /// <summary>
        /// Initialized to an empty list so a post with no checked formats binds to an empty list
        /// rather than null.
        /// </summary>
        public List<string> FormatosCC { get; set; } = new();
        public string? CsvLayoutCC { get; set; }
        public string? CsvSignConventionCC { get; set; }
        public string? AiPromptCC { get; set; }
        /// <summary>
        /// Same rule as FormatosCC, for the card (CR) import configuration.
        /// </summary>
        public List<string> FormatosCR { get; set; } = new();
        public string? CsvLayoutCR { get; set; }
        public string? CsvSignConventionCR { get; set; }
        public string? AiPromptCR { get; set; }
    }

    public class CategoriaViewModel
    {
        public short CategoriaId { get; set; }

        [Required(ErrorMessage = "A descrição é obrigatória")]
        [Display(Name = "Descrição")]
        public string CategoriaDes { get; set; } = string.Empty;

        [Required(ErrorMessage = "O tipo é obrigatório")]
        [Display(Name = "Tipo")]
        public string CategoriaTipo { get; set; } = string.Empty;
        /// <summary>
        /// Starts true so a new category is active by default.
        /// </summary>
        public bool CategoriaStatus { get; set; } = true;
        public string? CategoriaIcoGxi { get; set; }
        public short? IconId { get; set; }
        public string? PluggyCategoryId { get; set; }
        /// <summary>
        /// Filled for the view's dropdown; it is not part of the posted data and has to be set
        /// again before the form is re-rendered.
        /// </summary>
        public SelectList? TiposList { get; set; }
        /// <summary>
        /// Flat list: entries with a null ParentId are top-level, the rest point to their parent by
        /// ParentId.
        /// </summary>
        public List<PluggyCategorySelectItem>? PluggyCategoriesList { get; set; }
    }

    public class CategoriaBaseViewModel
    {
        public short CategoriaBaseId { get; set; }

        [Required(ErrorMessage = "A descrição é obrigatória")]
        [Display(Name = "Descrição")]
        public string CategoriaBaseDes { get; set; } = string.Empty;

        [Required(ErrorMessage = "O tipo é obrigatório")]
        [Display(Name = "Tipo")]
        public string CategoriaBaseTipo { get; set; } = string.Empty;
        /// <summary>
        /// Starts true so a new base category is active by default.
        /// </summary>
        public bool CategoriaBaseStatus { get; set; } = true;
        public short? IconId { get; set; }
        public string? Icone { get; set; }
        public string? PluggyCategoryId { get; set; }
        public SelectList? TiposList { get; set; }
        public List<PluggyCategorySelectItem>? PluggyCategoriesList { get; set; }
    }

    /// <summary>
    /// Categoria da Pluggy numa lista plana: pais com ParentId nulo, filhos com o pai.
    /// </summary>
    public class PluggyCategorySelectItem
    {
        public string Id { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string? DescriptionTranslated { get; set; }
        /// <summary>
        /// Null marks a top-level category; otherwise it holds the Id of another item in the same
        /// list.
        /// </summary>
        public string? ParentId { get; set; }
        public string? ParentDescription { get; set; }
    }

    /// <summary>
    /// Filtro da lista de contas (query string) e o resultado filtrado.
    /// </summary>
    public class ContaFilterViewModel
    {
        public string? Termo { get; set; }
        public string? Tipo { get; set; }
        /// <summary>
        /// Defaults to true, so a request without this query value lists only active accounts.
        /// </summary>
        public bool Ativo { get; set; } = true;
        public List<ContaDTO> Contas { get; set; } = new();
        public SelectList? TiposList { get; set; }
    }

    /// <summary>
    /// Calendário de despesas de um mês, com os filtros aplicados.
    /// </summary>
    public class CalendarioDespesasViewModel
    {
        public int Mes { get; set; }
        public int Ano { get; set; }
        public short? ContaId { get; set; }
        public short? OwnerUsuarioId { get; set; }
        public string? Descricao { get; set; }
        public string? Tipo { get; set; }
        /// <summary>
        /// Nullable so the filter can be left unset, apart from explicitly true or false.
        /// </summary>
        public bool? Efetivada { get; set; }
        /// <summary>
        /// False by default, so shared entries appear only when asked for.
        /// </summary>
        public bool IncluirCompartilhadas { get; set; }
        public List<ContaDTO> Contas { get; set; } = new();
        public List<MovimentacaoDTO> Movimentacoes { get; set; } = new();
    }

    /// <summary>
    /// Listas que o console de lançamento rápido (Arcade) usa.
    /// </summary>
    public class ArcadeViewModel
    {
        public short UsuarioId { get; set; }
        public List<ContaDTO> Contas { get; set; } = new();
        public List<CategoriaDTO> Categorias { get; set; } = new();
        public List<SubcategoriaDTO> Subcategorias { get; set; } = new();
    }
}
