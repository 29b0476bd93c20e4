using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;
using System;

namespace NorsaRo.API.Models;

/// <summary>
/// Comparativa mensal entre Carne-Leao (PF) e DRE (PJ). Alimenta a IA de sugestao fiscal.
/// Um registro por usuario+mes. Recalcula ao fim do mes (job server-side) ou apos feedback do usuario.
/// </summary>
public class CarneLeoMensal
{
    /// <summary>
    /// One row per user per month, keyed in practice by UsuarioId plus MesAno.
    /// </summary>
    public int CarneLeoId { get; set; }
    public short UsuarioId { get; set; }
    /// <summary>Mes/ano no formato YYYYMM (ex: 202605)</summary>
    public int MesAno { get; set; }

    /// <summary>Receita PF total = salario + honorarios PF + dividendos</summary>
    public decimal ReceitaTotal { get; set; }
    /// <summary>Deducoes legais totais (saude, educacao, dependentes, etc)</summary>
    public decimal DeducaoTotal { get; set; }
    /// <summary>BaseCalculo = ReceitaTotal - DeducaoTotal</summary>
    public decimal BaseCalculo { get; set; }
    /// <summary>Aliquota efetiva aplicada (0, 7.5, 15, 22.5, 27.5)</summary>
    public decimal AliquotaAplicada { get; set; }
    /// <summary>IR calculado pela tabela progressiva do mes</summary>
    public decimal IRCalculado { get; set; }

    /// <summary>Vencimento do DARF (ultimo dia util do mes seguinte, ajustado por lei)</summary>
    public DateTime DARFVencimento { get; set; }
    /// <summary>Marca se DARF foi pago (atualizado manualmente pelo usuario)</summary>
    public bool Pago { get; set; }
    /// <summary>
    /// Set together with Pago when the user marks the DARF as paid; stays null while unpaid.
    /// </summary>
    public DateTime? DataPagamento { get; set; }
    /// <summary>Liga ao MovimentacaoPagar apos integracao com Yuno/PJ</summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal? MovimentacaoPagId { get; set; }

    /// <summary>Multa + juros por atraso (calculado na hora do pagamento)</summary>
    public decimal? MultaJuros { get; set; }

    /// <summary>
    /// Default applies only on creation; a stored code is kept as read.
    /// </summary>
    public string DARFCodigo { get; set; } = "0190"; // Codigo padrao do IRPF mensal
    /// <summary>
    /// Sync fields: epoch timestamp, soft-delete flag and the cross-device id.
    /// </summary>
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }

    public virtual Usuario Usuario { get; set; } = null!;
}
