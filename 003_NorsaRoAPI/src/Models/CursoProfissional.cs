using System.Collections.Generic;

namespace NorsaRo.API.Models;

/// <summary>
/// Links a Curso to a Profissional and flags whether that professional is the main one. Its
/// TurmaProfissionals collection gathers the class-level assignments.
/// </summary>
public class CursoProfissional
{
    public short CursoId { get; set; }
    public short ProfissionalId { get; set; }
    public bool IsProfissionalPrincipal { get; set; }

    public virtual Curso Curso { get; set; }
    public virtual Profissional Profissional { get; set; }
    public virtual ICollection<TurmaProfissional> TurmaProfissionals { get; set; } = new List<TurmaProfissional>();
}
