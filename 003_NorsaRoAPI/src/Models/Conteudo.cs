/*
 * Describes a content card with description, text, subtitle, image bytes plus Gxi string, target
 * page, and card type and size. It has a status flag and a start and end date.
 */
using System;

namespace NorsaRo.API.Models;

public class Conteudo
{
    public short ConteudoId { get; set; }
    public string ConteudoDescricao { get; set; }
    public string ConteudoTexto { get; set; }
    public byte[] ConteudoImage { get; set; }
    public string ConteudoImageGxi { get; set; }
    public string ConteudoPagina { get; set; }
    public bool ConteudoStatus { get; set; }
    /// <summary>
    /// Both dates are non-nullable, so every content row has a date window, and DateTime.MinValue
    /// stands in when unset.
    /// </summary>
    public DateTime ConteudoDatainicial { get; set; }
    public DateTime ConteudoDataFinal { get; set; }
    public string ConteudoSubtitulo { get; set; }
    public short ConteudoCardtype { get; set; }
    public short ConteudoCardSize { get; set; }
}
