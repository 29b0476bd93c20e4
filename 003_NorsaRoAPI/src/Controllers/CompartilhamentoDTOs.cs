/*
 * Plain data classes with settable properties and no logic. Request bodies carry an account id,
 * email, permission text, a flag, an amount or ids, and two output shapes describe a share from
 * the granting side and the receiving side. Strings start empty rather than null unless declared
 * nullable.
 */
namespace NorsaRo.API.Controllers;
using System.ComponentModel.DataAnnotations;

public sealed class CriarCompartilhamentoRequest
{
    /// <summary>
    /// Declared short, so an account id outside -32768 to 32767 cannot be carried here; the same
    /// holds for the other short ids below.
    /// </summary>
    public short ContaId { get; set; }
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// A request that leaves this out keeps VISUALIZADOR, whereas AlterarPermissaoRequest's
    /// Permissao starts empty.
    /// </summary>
    public string Permissao { get; set; } = "VISUALIZADOR";
}

public sealed class AlterarPermissaoRequest
{
    public string Permissao { get; set; } = string.Empty;
}

public sealed class CompartilhamentoConcedidoDto
{
    public int Id { get; set; }
    public short ContaId { get; set; }
    public string? ContaDes { get; set; }
    public string ConvidadoEmail { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, like ConvidadoNome and DataResposta, so an invite can be described with no user
    /// id, name or reply date filled.
    /// </summary>
    public short? ConvidadoUsuarioId { get; set; }
    public string? ConvidadoNome { get; set; }
    public string Permissao { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime DataConvite { get; set; }
    public DateTime? DataResposta { get; set; }
    public string? BancoNome { get; set; }
    public string? IconeSrc { get; set; }
}

public sealed class CompartilhamentoRecebidoDto
{
    public int Id { get; set; }
    public short ContaId { get; set; }
    public string? ContaDes { get; set; }
    public short OwnerUsuarioId { get; set; }
    public string? OwnerNome { get; set; }
    public string Permissao { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime DataConvite { get; set; }
    /// <summary>
    /// Only the received view carries this flag; IncluirNosTotaisRequest.Incluir is the matching
    /// boolean sent in a request.
    /// </summary>
    public bool IncluirNosTotais { get; set; }
    public string? BancoNome { get; set; }
    public string? IconeSrc { get; set; }
}

public sealed class IncluirNosTotaisRequest
{
    public bool Incluir { get; set; }
}

public sealed class CutucarRequest
{
    public short ContaId { get; set; }
    public string? Mensagem { get; set; }
}

public sealed class AvisarPagamentoRequest
{
    public short ContaId { get; set; }
    public short OwnerUsuarioId { get; set; }
    /// <summary>
    /// Decimal holds the amount in base ten, so a value such as 10.10 is kept exactly rather than
    /// rounded as a double would be.
    /// </summary>
    public decimal Valor { get; set; }
    public string? ComprovanteUrl { get; set; }
}

public sealed class PixConciliarRequest
{
    public long PluggyTransactionId { get; set; }
    public decimal MovimentacaoId { get; set; }
}
