using System.ComponentModel.DataAnnotations;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Models;

/// <summary>
/// Novidade / anúncio exibido aos utilizadores na Web App
/// </summary>
public class NovidadeAnuncio
{
    /// <summary>
    /// Display window: DataInicio and DataFim may each be null to leave that side open.
    /// </summary>
    public int NovidadeAnuncioId { get; set; }

    /// <summary>
    /// Título principal do anúncio
    /// </summary>
    public string Titulo { get; set; }

    /// <summary>
    /// Descrição textual completa (pode conter quebras de linha)
    /// </summary>
    public string Descricao { get; set; }

    /// <summary>
    /// Descrição curta para pré-visualização
    /// </summary>
    public string DescricaoCurta { get; set; }

    /// <summary>
    /// URL da imagem do anúncio (opcional)
    /// </summary>
    public string ImagemUrl { get; set; }

    /// <summary>
    /// Ícone Bootstrap Icons (ex: "bi-star", "bi-gift")
    /// </summary>
    public string IconeBootstrap { get; set; }

    /// <summary>
    /// Cor RGB do ícone/anúncio (ex: "#0d6efd" para azul)
    /// </summary>
    public string CorTema { get; set; }

    /// <summary>
    /// Ordem de exibição (menor número = aparece primeiro)
    /// </summary>
    public int Ordem { get; set; }

    /// <summary>
    /// Anúncio está ativo e deve ser exibido
    /// </summary>
    public bool Ativo { get; set; } = true;

    /// <summary>
    /// Data de criação do anúncio (UTC)
    /// </summary>
    public DateTime DataCriacao { get; set; }

    /// <summary>
    /// Data de início da exibição (opcional)
    /// </summary>
    public DateTime? DataInicio { get; set; }

    /// <summary>
    /// Data de fim da exibição (opcional)
    /// </summary>
    public DateTime? DataFim { get; set; }

    // ============================================
    // SEGMENTAÇÃO DE AUDIÊNCIA
    // ============================================

    /// <summary>
    /// Exibir para todos os utilizadores
    /// </summary>
    public bool ExibirParaTodos { get; set; }

    /// <summary>
    /// Apenas utilizadores que se registaram há mais de X dias
    /// </summary>
    public bool ApenasUsuariosAntigos { get; set; }

    /// <summary>
    /// Exibir para novos utilizadores
    /// </summary>
    public bool ExibirParaNovos { get; set; }

    /// <summary>
    /// Máximo de dias sem login para utilizadores com ausência frequente (opcional)
    /// </summary>
    public int? DiasMaximoAusenciaFrequente { get; set; }

    /// <summary>
    /// Mínimo de dias sem login para utilizadores inativos (opcional)
    /// </summary>
    public int? DiasMinimoAusenciaInativo { get; set; }

    // ============================================
    // PLATAFORMA
    // ============================================

    /// <summary>
    /// Exibir na Web App
    /// </summary>
    public bool ExibirWeb { get; set; } = true;

    /// <summary>
    /// Exibir no Android (Mobile App)
    /// </summary>
    public bool ExibirAndroid { get; set; } = true;

    /// <summary>
    /// Exibir no iOS
    /// </summary>
    public bool ExibirIOS { get; set; } = true;

    // ============================================
    // AÇÃO / CALL-TO-ACTION
    // ============================================

    /// <summary>
    /// Link de ação (ex: "/planos", "/perfil", URL externa)
    /// </summary>
    public string LinkAcao { get; set; }

    /// <summary>
    /// Texto do botão de ação (ex: "Ver Planos", "Saiba Mais")
    /// </summary>
    public string TextoBotaoAcao { get; set; }

    // Navegação
    public virtual ICollection<NovidadeVisualizacao> Visualizacoes { get; set; }
        = new List<NovidadeVisualizacao>();
}
