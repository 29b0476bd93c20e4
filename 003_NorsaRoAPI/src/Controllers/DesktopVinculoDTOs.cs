/*
 * Holds the data shapes for linking a desktop install: a start reply with a user code,
 * verification URLs and timing values, and a request carrying a code and a name.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Controllers;

public sealed class InicioVinculoDTO
{
    public string CodigoUsuario { get; set; } = "";
    public string UrlVerificacao { get; set; } = "";
    public string UrlVerificacaoCompleta { get; set; } = "";
    public int IntervaloSegundos { get; set; } = 5;
    public int ExpiraEmSegundos { get; set; } = 600;
    /// <summary>
    /// Stays null unless set, while the strings above start empty.
    /// </summary>
    public string Erro { get; set; }
}

public sealed class VincularRequest
{
    public string Codigo { get; set; }
    public string Nome { get; set; }
    /// <summary>
    /// Both flags default to true when a request omits them.
    /// </summary>
    public bool CriarPerfil { get; set; } = true;
    public bool CopiarDados { get; set; } = true;
}
