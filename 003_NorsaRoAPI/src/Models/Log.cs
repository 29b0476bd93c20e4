/*
 * Plain log row with a short id, a timestamp and nullable text for type, object, message, Gamguid
 * and content.
 */
using System;

namespace NorsaRo.API.Models;

public class Log
{
    public short LogId { get; set; }

    public DateTime LogData { get; set; }

    public string? LogTipo { get; set; }

    public string? LogObjeto { get; set; }

    public string? LogMensagem { get; set; }

    public string? LogGamguid { get; set; }

    public string? LogConteudo { get; set; }
}
