namespace NorsaRo.API.Models;

/// <summary>
/// Holds a room of a user's property, with its name and a status flag.
/// </summary>
public class Comodo
{
    public short UsuarioId { get; set; }
    public short PropriedadeId { get; set; }
    public short ComodoId { get; set; }
    public string ComodoNome { get; set; }
    public bool ComodoStatus { get; set; }
}
