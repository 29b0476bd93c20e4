using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models;

/// <summary>
/// Links a Curso to an Arquivo with its own title, description, creation data and status. Its
/// TurmaArquivos collection gathers the class-level uses of that file.
/// </summary>
public class CursoArquivo
{
    public short CursoId { get; set; }
    public short ArquivoId { get; set; }
    public DateTime CursoArquivoDataCriacao { get; set; }
    public string CursoArquivoUsuarioCriacao { get; set; }
    public bool CursoArquivoStatus { get; set; }
    public string CursoArquivoTitulo { get; set; }
    public string CursoArquivoDescricao { get; set; }

    public virtual Arquivo Arquivo { get; set; }
    public virtual Curso Curso { get; set; }
    public virtual ICollection<TurmaArquivo> TurmaArquivos { get; set; } = new List<TurmaArquivo>();
}
