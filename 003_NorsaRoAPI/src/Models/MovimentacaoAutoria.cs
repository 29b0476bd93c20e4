/*
 * Records who created and last updated a movement, keyed by owner user and the decimal
 * MovimentacaoId, with the same sync fields as Movimentacao.
 */
using System;
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models;

public class MovimentacaoAutoria
{
    public short OwnerUsuarioId { get; set; }

    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }

    /// <summary>
    /// Both author ids and DataAtualizacao are nullable, while DataCriacao must always hold a
    /// value.
    /// </summary>
    public short? CriadoPorUsuarioId { get; set; }

    public short? AtualizadoPorUsuarioId { get; set; }

    public DateTime DataCriacao { get; set; }

    public DateTime? DataAtualizacao { get; set; }

    public Guid? SyncId { get; set; }

    public long UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }

    public virtual Movimentacao Movimentacao { get; set; }
}
