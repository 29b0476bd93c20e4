/*
 * File record holding the name, the extension and optional binary content in ArquivoBlob,
 * alongside ArquivoBlobGxi. Join collections link it to courses and requests.
 */
namespace NorsaRo.API.Models;

public class Arquivo
{
    public short ArquivoId { get; set; }

    /// <summary>
    /// Name, extension and creator start as null! placeholders. Callers must assign them before
    /// saving, and the compiler won't warn.
    /// </summary>
    public string ArquivoNome { get; set; } = null!;

    public string ArquivoExtensao { get; set; } = null!;

    public byte[]? ArquivoBlob { get; set; }

    public string? ArquivoBlobGxi { get; set; }

    public DateTime ArquivoDataCriacao { get; set; }

    public string ArquivoUsuarioCriacao { get; set; } = null!;

    public bool ArquivoStatus { get; set; }

    public virtual ICollection<CursoArquivo> CursoArquivos { get; set; } = new List<CursoArquivo>();

    public virtual ICollection<SolicitacaoArquivo> SolicitacaoArquivos { get; set; } = new List<SolicitacaoArquivo>();
}
