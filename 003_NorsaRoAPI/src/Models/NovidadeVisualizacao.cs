namespace NorsaRo.API.Models;

/// <summary>
/// Registo de quando um utilizador viu/fechou um anúncio
/// </summary>
public class NovidadeVisualizacao
{
    /// <summary>
    /// One row per user and announcement view or close.
    /// </summary>
    public int NovidadeVisualizacaoId { get; set; }

    /// <summary>
    /// ID do utilizador que viu
    /// </summary>
    public short UsuarioId { get; set; }

    /// <summary>
    /// ID do anúncio visualizado
    /// </summary>
    public int NovidadeAnuncioId { get; set; }

    /// <summary>
    /// Data/hora de visualização (UTC)
    /// </summary>
    public DateTime DataVisualizacao { get; set; }

    /// <summary>
    /// Se clicou no botão de ação (ex: "Ver Planos")
    /// </summary>
    public bool? CliqueAcao { get; set; }

    // Navegação
    public virtual NovidadeAnuncio NovidadeAnuncio { get; set; }
}
