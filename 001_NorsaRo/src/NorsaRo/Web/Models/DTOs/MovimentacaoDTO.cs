/*
 * Read-write shape of one movement. Account and category appear three ways: as short ids, as
 * denormalized name strings, and as nested Conta and Categoria objects, which the summary says are
 * filled only on GET responses. The decimal ids MovimentacaoId and MovimentacaoOrigemId pass
 * through IdentificadorDecimalJsonConverter. Recurrence, installment, transfer, import and
 * attachment details are optional fields.
 */
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.Web.Models.DTOs;

public class MovimentacaoDTO
{
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public short UsuarioId { get; set; }

    public DateTime MovimentacaoData { get; set; }

    /// <summary>
    /// Initialized with null!, so it is null on a fresh instance despite the non-nullable type;
    /// code reading it before assignment must not assume text.
    /// </summary>
    public string MovimentacaoDesc { get; set; } = null!;

    public decimal MovimentacaoValor { get; set; }

    public string? MovimentacaoConta { get; set; }

    public string? MovimentacaoCategoria { get; set; }

    /// <summary>
    /// Hidratado na resposta do GET/GetById. Não usar em POST/PUT.
    /// </summary>
    public CategoriaDTO? Categoria { get; set; }
    /// <summary>
    /// Sits beside ContaId and the MovimentacaoConta string; the three are independent properties,
    /// so editing one leaves the others unchanged.
    /// </summary>
    public ContaDTO? Conta { get; set; }
    public bool MovimentacaoStatus { get; set; }
    public bool MovimentacaoControle { get; set; }

    public string? MovimentacaoObs { get; set; }

    public string? MovimentacaoSubcategoria { get; set; }

    public short? ContaId { get; set; }
    public short? CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }

    public int? MovimentacaoFaturaMesano { get; set; }

    public string? MovimentacaoPosicao { get; set; }

    public DateTime? MovimentacaoDataPagto { get; set; }
    public DateTime? MovimentacaoDataFinalDespFixa { get; set; }

    public bool IsVirtual { get; set; }

    /// <summary>Indica se a movimentação veio de uma conta compartilhada (outro usuário)</summary>
    public bool IsShared { get; set; }

    /// <summary>Nome do usuário que registrou esta movimentação (exibido em conta compartilhada)</summary>
    public string? CriadoPorNome { get; set; }

    /// <summary>
    /// A non-nullable decimal, so a movement with no origin still carries a value, 0 by default.
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoOrigemId { get; set; }

    public bool MovimentacaoDespfixa { get; set; }
    public string? MovimentacaoTag { get; set; }

    /// <summary>
    /// Total and current installment numbers are both nullable shorts, so a movement outside
    /// installments can leave them null.
    /// </summary>
    public short? MovimentacaoParcTot { get; set; }
    public short? MovimentacaoParcatual { get; set; }

    public short? MovimentacaoTrfContaOrigemId { get; set; }
    public string? MovimentacaoImpId { get; set; }
    public string? MovimentacaoAnexo { get; set; }
}
