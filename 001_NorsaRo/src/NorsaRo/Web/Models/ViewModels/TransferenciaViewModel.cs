/*
 * Form model for a transfer between two accounts, with optional invoice periods on each side, an
 * installment count, account choices and an update-future switch.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using NorsaRo.Web.Models.DTOs;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace NorsaRo.Web.Models.ViewModels;

public class TransferenciaViewModel
{
    /// <summary>
    /// Nullable id, read and written by IdentificadorDecimalJsonConverter under System.Text.Json.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal? MovimentacaoId { get; set; }
    public decimal Valor { get; set; }
    /// <summary>
    /// Set from DateTimeHelper.Today each time an instance is created.
    /// </summary>
    public DateTime DataTransferencia { get; set; } = NorsaRo.API.Helpers.DateTimeHelper.Today;
    public short ContaOrigemId { get; set; }
    public short ContaDestinoId { get; set; }
    public short OwnerUsuarioId { get; set; }
    public string? Descricao { get; set; }
    public string? Observacao { get; set; }
    public bool MovimentacaoStatus { get; set; }

    // Suporte a Faturas
    public int? FaturaMesAnoOrigem { get; set; }
    public int? FaturaMesAnoDestino { get; set; }
    public List<SelectListItem> FaturaOptions { get; set; } = new();

    // Recorrência
    public short NumeroParcelas { get; set; } = 1;
    public List<ContaDTO> Contas { get; set; } = new();
    public bool UpdateFuture { get; set; } = true;
}
