/*
 * Two view shapes for in-app announcements: one holds an announcement's content, schedule window,
 * per-platform and audience flags, call to action and view count; the other holds view, click and
 * rate figures for one announcement.
 */
namespace NorsaRo.Web.Models.ViewModels
{
    public class NovidadeAnuncioViewModel
    {
        public int NovidadeAnuncioId { get; set; }

        /// <summary>
        /// null! leaves the title null until assigned, although its type says non-null, so set it
        /// before use.
        /// </summary>
        public string Titulo { get; set; } = null!;

        public string? Descricao { get; set; }

        public string? DescricaoCurta { get; set; }

        public string? ImagemUrl { get; set; }

        public string? IconeBootstrap { get; set; }

        public string? CorTema { get; set; }

        public int Ordem { get; set; }

        public DateTime DataCriacao { get; set; }

        public DateTime? DataInicio { get; set; }

        public DateTime? DataFim { get; set; }

        /// <summary>
        /// Ativo and the three platform flags start true, while the audience flags below start
        /// false.
        /// </summary>
        public bool Ativo { get; set; } = true;

        public bool ExibirWeb { get; set; } = true;

        public bool ExibirAndroid { get; set; } = true;

        public bool ExibirIOS { get; set; } = true;

        public bool ExibirParaNovos { get; set; }

        public int? DiasMaximoAusenciaFrequente { get; set; }

        public int? DiasMinimoAusenciaInativo { get; set; }

        public bool ExibirParaTodos { get; set; }

        public bool ApenasUsuariosAntigos { get; set; }

        public string? LinkAcao { get; set; }

        public string? TextoBotaoAcao { get; set; }

        public int TotalVisualizacoes { get; set; }
    }

    public class NovidadeEstatisticasViewModel
    {
        public int NovidadeAnuncioId { get; set; }
        public string? Titulo { get; set; }
        public int TotalVisualizacoes { get; set; }
        public int TotalCliques { get; set; }
        /// <summary>
        /// A double, unlike the integer counts beside it; nothing in this class computes it.
        /// </summary>
        public double TaxaClique { get; set; }
        public DateTime? UltimaVisualizacao { get; set; }
    }
}
