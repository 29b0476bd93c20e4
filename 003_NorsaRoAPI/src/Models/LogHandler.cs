/*
 * Error record with program, short error code and its description, operation, SQL text and
 * timestamp.
 */
using System;
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models;

public class LogHandler
{
    /// <summary>
    /// A decimal id read and written through IdentificadorDecimalJsonConverter, the same converter
    /// used on decimal ids in Movimentacao and Meta.
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal LogHandlerId { get; set; }

    public string? LogHandlerPrograma { get; set; }

    public short LogHandlerErro { get; set; }

    public string? LogHandlerErroDesc { get; set; }

    public string? LogHandlerOperacao { get; set; }

    public string? LogHandlerSentencaSql { get; set; }

    public DateTime LogHandlerDataHora { get; set; }
}
