using System;
using System.Collections.Generic;
using NorsaRo.API.Services.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models;

/// <summary>
/// User account; ContaTipo selects which optional groups of fields apply.
/// </summary>
public class Conta
{
    public short ContaId { get; set; }
    public short UsuarioId { get; set; }
    public string ContaDes { get; set; }
    public string ContaTipo { get; set; }
    public decimal ContaSaldoInicial { get; set; }
    public short BancoId { get; set; }
    /// <summary>
    /// Day-of-month due and closing days for card accounts; null for other types.
    /// </summary>
    public short? ContaVencimentoFatura { get; set; }
    public short? ContaFechamentofatura { get; set; }
    public string ContaAg { get; set; }
    public string ContaNum { get; set; }
    /// <summary>
    /// Card number suffix kept for display, not the full number.
    /// </summary>
    public string ContaCartaoFinalnum { get; set; }
    public decimal? ContaLimite { get; set; }
    /// <summary>
    /// Pluggy link fields are null for accounts entered by hand.
    /// </summary>
    public string? ContaPluggyId { get; set; }
    public DateTime? ContaPluggyUltimaAtualizacao { get; set; }
    /// <summary>
    /// Status codes: 0 active, 1 expired, 2 error; null when not linked.
    /// </summary>
    public short? ContaPluggySts { get; set; } // 0=ativo, 1=expirado, 2=erro
    /// <summary>
    /// Current invoice and balance as last fetched, separate from ContaSaldoInicial.
    /// </summary>
    public decimal? ContaFaturaAtual { get; set; }
    public decimal? ContaSaldoAtual { get; set; }
    public string? ContaPluggyItemId { get; set; }
    /// <summary>
    /// Password used to open protected statement files.
    /// </summary>
    public string? ContaSenhadesbloqueioExtrato { get; set; }
    /// <summary>
    /// Target balance with its date and a note of where the target came from.
    /// </summary>
    public decimal? ContaSaldoAlvo { get; set; }
    public DateTime? ContaSaldoAlvoData { get; set; }
    public string? ContaSaldoAlvoOrigem { get; set; }
    /// <summary>Chave PIX da conta. Usada pelo modulo de recebimentos pra exibir QR/copia-e-cola
    /// "Pague pra X" e pra parear movimentacoes do extrato via contraparte CPF/CNPJ.</summary>
    public string? ContaChavePix { get; set; }

    // --- Investimento (opcional, sem acoplamento ao tipo) ---
    // So faz sentido quando ContaTipo == INVESTIMENTO
    /// <summary>Indexador: CDI, Prefixado, IPCA, Selic, Outra</summary>
    public string? InvestimentoIndexador { get; set; }
    /// <summary>Taxa em % (ex: 110 para 110% CDI, 12.5 para prefixado 12,5% a.a)</summary>
    public decimal? InvestimentoTaxaPct { get; set; }
    /// <summary>Taxa prefixada explicita (se Indexador=Prefixado), diferente do % CDI</summary>
    public decimal? InvestimentoTaxaPre { get; set; }
    /// <summary>Produto: CDB, LCI, LCA, CRI, CRA, Tesouro Direto</summary>
    public string? InvestimentoProduto { get; set; }
    /// <summary>Isenta de IR (LCI, LCA sao isentas)</summary>
    public bool? InvestimentoIsentoIR { get; set; }
    /// <summary>Liquidez: DI (no resgate), Vencimento, Mensal</summary>
    public string? InvestimentoLiquidez { get; set; }
    /// <summary>Data de vencimento (produtos com carencia)</summary>
    public DateTime? InvestimentoVencimento { get; set; }
    /// <summary>Data de inicio do investimento</summary>
    public DateTime? InvestimentoDataInicio { get; set; }

    /// <summary>
    /// Every account references a Banco through BancoId, which is not nullable.
    /// </summary>
    public virtual Banco Banco { get; set; }

    /// <summary>Identificador unico para sync PWA↔GX.</summary>
    public Guid? SyncId { get; set; }
    /// <summary>
    /// Owner only; other users reach the account through ContaCompartilhamento.
    /// </summary>
    public virtual Usuario Usuario { get; set; }
    public virtual ICollection<ContaCredito> ContaCreditos { get; set; } = new List<ContaCredito>();
    public virtual ICollection<ContaSaldo> ContaSaldos { get; set; } = new List<ContaSaldo>();
    public long UpdatedAt { get; set; }         // epoch ms — preenchido pela trigger BU_CONTA
    public bool IsDeleted { get; set; }         // false = ativo, true = soft delete (replaces ContaStatus bool)
}
