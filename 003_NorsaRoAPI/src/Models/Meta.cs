/*
 * Goal owned by a user, with target and current amounts, a start date and optional end date, icon
 * and color, optional source and destination accounts, a monthly amount and a link to a
 * fixed-expense template. It carries deposits as a child collection.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models;

public class Meta
{
    public int MetaId { get; set; }

    public short UsuarioId { get; set; }

    public string MetaNome { get; set; }

    public decimal MetaValorAlvo { get; set; }

    public decimal MetaValorAtual { get; set; }

    public DateTime MetaDataInicio { get; set; }

    public DateTime? MetaDataMeta { get; set; }

    public string? MetaIcone { get; set; }

    public string? MetaCor { get; set; }

    public bool MetaStatus { get; set; }

    public bool MetaConcluida { get; set; }

    public string? MetaObs { get; set; }

    public short? MetaContaDestinoId { get; set; }

    public short? MetaContaOrigemId { get; set; }

    public decimal? MetaValorMensal { get; set; }

    /// <summary>
    /// Nullable decimal read and written through IdentificadorDecimalJsonConverter, matching the
    /// decimal ids of Movimentacao.
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal? MetaDespFixaTemplateId { get; set; }

    public Guid? SyncId { get; set; }

    public long UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }

    public virtual Usuario Usuario { get; set; }

    /// <summary>
    /// Initialized empty, so deposits can be added to a new goal without a null check.
    /// </summary>
    public virtual ICollection<MetaDeposito> MetaDepositos { get; set; } = new List<MetaDeposito>();
}
