namespace NorsaRo.Web.Models.DTOs;

/// <summary>
/// Conta como a API devolve em api/Contas; Banco vem preenchido nas leituras.
/// </summary>
public class ContaDTO
{
    public short ContaId { get; set; }
    public short UsuarioId { get; set; }
    public string ContaDes { get; set; } = string.Empty;
    public string ContaTipo { get; set; } = string.Empty;
    public bool ContaStatus { get; set; }
    public decimal ContaSaldoInicial { get; set; }
    public short BancoId { get; set; }
    public BancoDTO? Banco { get; set; }
    public short? ContaVencimentoFatura { get; set; }
    public short? ContaFechamentoFatura { get; set; }
    public string? ContaAg { get; set; }
    public string? ContaNum { get; set; }
    public string? ContaCartaoFinalnum { get; set; }
    public decimal? ContaLimite { get; set; }
    public string? ContaSenhaDesbloqueioExtrato { get; set; }
    public string? ContaPluggyId { get; set; }
    public string? ContaPluggyItemId { get; set; }
    public short? ContaPluggySts { get; set; }
    public DateTime? ContaPluggyUltimaAtualizacao { get; set; }
    public decimal? PluggyCreditLimit { get; set; }
    public string? InvestimentoIndexador { get; set; }
    public decimal? InvestimentoTaxaPct { get; set; }
    public decimal? InvestimentoTaxaPre { get; set; }
    public string? InvestimentoProduto { get; set; }
    public DateTime? InvestimentoVencimento { get; set; }
    public DateTime? InvestimentoDataInicio { get; set; }
    public decimal? ContaSaldoAtual { get; set; }
    // A API manda o nome do banco em Banco.BancoNome (e NomeDoBanco), não em BancoNome.
    private string? _bancoNome;
    public string? BancoNome { get => _bancoNome ?? Banco?.BancoNome; set => _bancoNome = value; }
    public string? LogoUrl { get; set; }
    public bool IsDeleted { get; set; }
    /// <summary>Conta de outro usuário compartilhada comigo; OwnerUsuarioId é o dono.</summary>
    public bool IsShared { get; set; }
    // A API manda o dono da conta compartilhada em OwnerId.
    private short? _ownerUsuarioId;
    public short? OwnerUsuarioId { get => _ownerUsuarioId ?? OwnerId; set => _ownerUsuarioId = value; }
    public short? OwnerId { get; set; }
    public string? OwnerNome { get; set; }
}

/// <summary>
/// Criação rápida de conta pelo popup (JSON).
/// </summary>
public class ContaQuickCreateDTO
{
    public string ContaDes { get; set; } = string.Empty;
    public string ContaTipo { get; set; } = string.Empty;
    public short BancoId { get; set; }
    public decimal ContaSaldoInicial { get; set; }
    public short? ContaVencimentoFatura { get; set; }
    public short? ContaFechamentoFatura { get; set; }
    public string? ContaCartaoFinalnum { get; set; }
    public decimal? ContaLimite { get; set; }
    public string? InvestimentoIndexador { get; set; }
    public decimal? InvestimentoTaxaPct { get; set; }
    public decimal? InvestimentoTaxaPre { get; set; }
    public string? InvestimentoProduto { get; set; }
    public DateTime? InvestimentoVencimento { get; set; }
    public DateTime? InvestimentoDataInicio { get; set; }
}
