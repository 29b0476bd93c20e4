using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Models;

/// <summary>
/// Import de arquivo OFX
/// </summary>
[Table("OfxImport")]
public class OfxImport
{
    /// <summary>
    /// One OFX file imported into one account.
    /// </summary>
    [Key]
    public int OfxImportId { get; set; }

    /// <summary>
    /// ID do usuário
    /// </summary>
    [Required]
    public short UsuarioId { get; set; }

    /// <summary>
    /// ID da conta de destino
    /// </summary>
    [Required]
    public short ContaId { get; set; }

    /// <summary>
    /// Data da importação
    /// </summary>
    [Required]
    public DateTime DataImportacao { get; set; }

    /// <summary>
    /// Nome do arquivo OFX
    /// </summary>
    [MaxLength(255)]
    public string NomeArquivo { get; set; }

    /// <summary>
    /// Total de transações importadas
    /// </summary>
    public int TotalTransacoes { get; set; }

    /// <summary>
    /// Total de transações conciliadas automaticamente
    /// </summary>
    public int TransacoesConciliadas { get; set; }

    /// <summary>
    /// Lista de transações
    /// </summary>
    public virtual ICollection<OfxTransaction> Transactions { get; set; } = new List<OfxTransaction>();
}

/// <summary>
/// Transação OFX
/// </summary>
[Table("OfxTransaction")]
public class OfxTransaction
{
    /// <summary>
    /// One transaction read from an OFX file.
    /// </summary>
    [Key]
    public int OfxTransactionId { get; set; }

    [Required]
    public int OfxImportId { get; set; }

    /// <summary>
    /// FITID - Transaction ID único do OFX
    /// </summary>
    [MaxLength(100)]
    public string TransactionId { get; set; }

    /// <summary>
    /// Data da transação
    /// </summary>
    [Required]
    public DateTime Data { get; set; }

    /// <summary>
    /// Valor da transação
    /// </summary>
    [Required]
    [Column(TypeName = "decimal(18,2)")]
    public decimal Valor { get; set; }

    /// <summary>
    /// Descrição da transação (NAME do OFX)
    /// </summary>
    [MaxLength(500)]
    public string Descricao { get; set; }

    /// <summary>
    /// Memo adicional
    /// </summary>
    [MaxLength(500)]
    public string Memo { get; set; }

    /// <summary>
    /// Motivo do descarte (null se não foi descartada)
    /// </summary>
    [MaxLength(500)]
    public string DiscardReason { get; set; }

    /// <summary>
    /// Tipo: C = Crédito (entrada), D = Débito (saída)
    /// </summary>
    [MaxLength(1)]
    public string Tipo { get; set; }

    /// <summary>
    /// Se a transação foi conciliada (encontrada no sistema)
    /// </summary>
    public bool Conciliado { get; set; }

    /// <summary>
    /// ID da movimentação criada
    /// </summary>
    [Column(TypeName = "decimal(18,2)")]
    [System.Text.Json.Serialization.JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal? MovimentacaoId { get; set; }

    // Navegação
    [ForeignKey("OfxImportId")]
    public virtual OfxImport OfxImport { get; set; }
}
