using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using NorsaRo.API.Data;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Resultado de uma execução do espelho para o Desktop: contagens do que foi processado e avisos.
/// </summary>
public sealed class ResultadoEspelho
{
    public bool Ok { get; set; }
    public string? Erro { get; set; }
    public int Conexoes { get; set; }
    public int Contas { get; set; }
    public int Lancamentos { get; set; }
    /// <summary>
    /// Counts are filled in by the mirroring service. Avisos starts as an empty list, so it is
    /// never null.
    /// </summary>
    public int NaoMapeadas { get; set; }
    public int Reivindicadas { get; set; }
    public List<string> Avisos { get; set; } = new();
}
