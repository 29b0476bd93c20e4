using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models;

/// <summary>
/// Describes a course with descriptive texts, duration, photo bytes plus Gxi string, approval,
/// featured flag, starting value and an optional rate. It gathers the course's files, professionals
/// and classes (Turma).
/// </summary>
public class Curso
{
    public short CursoId { get; set; }
    public string CursoDescricao { get; set; }
    public DateTime CursoDataCriacao { get; set; }
    public bool CursoStatus { get; set; }
    public string CursoUsuarioCriacao { get; set; }
    public string CursoTexto { get; set; }
    public short CursoDuracao { get; set; }
    public byte[] CursoFoto { get; set; }
    public string CursoFotoGxi { get; set; }
    public string CursoPreRequisitos { get; set; }
    public string CursoMaterial { get; set; }
    public string CursoObjetivo { get; set; }
    public string CursoConteudo { get; set; }
    public string CursoAvaliacoes { get; set; }
    public string CursoGradeCurricular { get; set; }
    public short CursoAprovacao { get; set; }
    public DateTime CursoDataAtualizacao { get; set; }
    public bool IsCursoDestaque { get; set; }
    /// <summary>
    /// CursoValorInicial is a required decimal and CursoTaxa is an optional short, so code must
    /// handle a missing rate.
    /// </summary>
    public decimal CursoValorInicial { get; set; }
    public short? CursoTaxa { get; set; }

    /// <summary>
    /// All three collections start empty, so a new course can add files, professionals and classes
    /// without null checks.
    /// </summary>
    public virtual ICollection<CursoArquivo> CursoArquivos { get; set; } = new List<CursoArquivo>();
    public virtual ICollection<CursoProfissional> CursoProfissionals { get; set; } = new List<CursoProfissional>();
    public virtual ICollection<Turma> Turmas { get; set; } = new List<Turma>();
}
