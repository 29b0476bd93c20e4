/*
 * Authentication token record with creation and validation dates, a status flag, a type, and ids
 * of an entity and its origin.
 */
namespace NorsaRo.API.Models;

public class Autenticacao
{
    public string AutenticacaoToken { get; set; } = null!;

    public DateTime AutenticacaoData { get; set; }

    public bool AutenticacaoStatus { get; set; }

    /// <summary>
    /// Non-nullable, so it holds DateTime.MinValue until set.
    /// </summary>
    public DateTime AutenticacaoDataValidacao { get; set; }

    public short AutenticacaoTipo { get; set; }

    public string? AutenticacaoGamGuid { get; set; }

    public string? AutenticacaoSenhaInicial { get; set; }

    public short AutenticacaoEntidadeId { get; set; }

    public short AutenticacaoEntidadeOrigemId { get; set; }

    /// <summary>PIN numérico para primeiro acesso.</summary>
    public int? AutenticacaoPin { get; set; }
}
