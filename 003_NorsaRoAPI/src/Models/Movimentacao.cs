/*
 * Financial movement row owned by a user, with date, description and amount. It stores the
 * account, category and subcategory both as text and as nullable ids, plus installment,
 * fixed-expense, card-payment, reconciliation and sync fields. Its decimal ids go through
 * IdentificadorDecimalJsonConverter, and the related Categoria, Conta, SubCategoria, Usuario and
 * DespesaFixa rows hang off navigation properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models;

public class Movimentacao
{
    public short UsuarioId { get; set; }

    /// <summary>
    /// The key is a decimal, not an integer, and MovimentacaoAutoria, OfxTransaction and
    /// MigracaoLinha refer to it with decimal fields too.
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }

    public DateTime MovimentacaoData { get; set; }

    public string? MovimentacaoDesc { get; set; }

    public decimal MovimentacaoValor { get; set; }

    public string? MovimentacaoConta { get; set; }

    public string? MovimentacaoCategoria { get; set; }

    public string? MovimentacaoSubcategoria { get; set; }

    public string? MovimentacaoTag { get; set; }

    /// <summary>
    /// These nullable ids sit beside the text columns above, and nothing in this class ties an id
    /// to its matching text.
    /// </summary>
    public short? ContaId { get; set; }

    public short? CategoriaId { get; set; }

    public short? SubcategoriaId { get; set; }

    public decimal MovimentacaoValorImport { get; set; }

    public string? MovimentacaoObs { get; set; }

    public string? MovimentacaoPosicao { get; set; }

    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoTrfContaOrigemId { get; set; }

    /// <summary>
    /// An int?, matching the int key of OfxTransaction.
    /// </summary>
    public int? OfxTransactionId { get; set; }

    public bool MovimentacaoDespfixa { get; set; }

    public DateTime? MovimentacaoDataFinalDespFixa { get; set; }

    /// <summary>
    /// Total and current installment are shorts, so each is capped at 32767.
    /// </summary>
    public short MovimentacaoParcTot { get; set; }

    public short MovimentacaoParcatual { get; set; }

    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoOrigemId { get; set; }

    public int? MovimentacaoFaturaMesano { get; set; }

    public string? MovimentacaoImpId { get; set; }

    public short MovimentacaoPagtoCart { get; set; }

    /// <summary>
    /// These three dates are non-nullable, so one that is never assigned holds DateTime.MinValue
    /// rather than null.
    /// </summary>
    public DateTime MovimentacaoDataGasto { get; set; }

    public DateTime MovimentacaoDataPagto { get; set; }

    public DateTime MovimentacaoDataOriginal { get; set; }

    public string? MovimentacaoDescOriginal { get; set; }

    public bool? MovimentacaoConciliada { get; set; }

    public string? TransactionHash { get; set; }

    public string? MovimentacaoAnexo { get; set; }

    public bool MovimentacaoControle { get; set; }

    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal? MovimentacaoOrigemTemplateId { get; set; }

    public Guid? SyncId { get; set; }

    public virtual Categoria Categoria { get; set; }

    public virtual Conta Conta { get; set; }

    public virtual SubCategoria SubCategoria { get; set; }

    public virtual Usuario Usuario { get; set; }

    public long UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }
    /// <summary>
    /// Initialized empty, so the collection is never null on a new instance.
    /// </summary>
    public virtual ICollection<DespesaFixa> DespesaFiixas { get; set; } = new List<DespesaFixa>();
}
