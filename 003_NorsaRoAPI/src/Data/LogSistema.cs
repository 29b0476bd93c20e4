/*
 * Maps one row of the LogSistema table, a log entry holding user, module, type, content and error
 * text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Data;

[Table ("LogSistema")]
public class LogSistema
{
 [Key] public int LogSistemaId { get; set; }
 public int UsuarioId { get; set; }
 [Required] [MaxLength (50)] public string Modulo { get; set; }
 [Required] [MaxLength (50)] public string Tipo { get; set; }
 public string Conteudo { get; set; }
 public string Erro { get; set; }
 /// <summary>
 /// Stamped when the object is constructed, not when it is saved.
 /// </summary>
 public DateTime Data { get; set; } = DateTimeHelper.Now;
}
