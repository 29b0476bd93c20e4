/*
 * Import profile keyed by PerfilKey, whose ConfigJson holds its settings as JSON text.
 */
namespace NorsaRo.API.Models;

public class MigracaoPerfil
{
    public int MigracaoPerfilId { get; set; }
    public string PerfilKey { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;
    public string? Descricao { get; set; }
    public string? Icone { get; set; }
    public bool Validado { get; set; }
    /// <summary>
    /// 100 by default and Ativo true, so profiles built without these values are active and share
    /// one order.
    /// </summary>
    public int Ordem { get; set; } = 100;
    public bool Ativo { get; set; } = true;
    public string ConfigJson { get; set; } = string.Empty;
    public DateTime CriadoEm { get; set; }
    public DateTime AtualizadoEm { get; set; }
}
