/*
 * Subject row with a short id, description and an empty-initialized Aula collection.
 */
using System.Collections.Generic;

namespace NorsaRo.API.Models;

public class Materia
{
    public short MateriaId { get; set; }

    public string MateriaDescricao { get; set; }

    public virtual ICollection<Aula> Aulas { get; set; } = new List<Aula>();
}
