/*
 * Payment to a professional for a course and class, with a decimal amount and creation date,
 * linked to one TurmaProfissional row.
 */
using System;

namespace NorsaRo.API.Models;

public class PagamentoProfissional
{
    public short PagamentoProfissionalId { get; set; }

    public short ProfissionalId { get; set; }

    public short CursoId { get; set; }

    public short TurmaId { get; set; }

    public decimal PagamentoProfissionalValor { get; set; }

    public DateTime PagamentoProfissionalDataCriac { get; set; }

    public virtual TurmaProfissional TurmaProfissional { get; set; } = null!;
}
