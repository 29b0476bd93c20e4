/*
 * One source row of a MigracaoImportacao, keyed by a long id. It holds the raw text read from the
 * file, the resolved account, category and subcategory ids, and transfer grouping fields.
 */
namespace NorsaRo.API.Models;

public class MigracaoLinha
{
    public long MigracaoLinhaId { get; set; }
    public int MigracaoImportacaoId { get; set; }
    public short UsuarioId { get; set; }
    public string? AbaOrigem { get; set; }
    public int LinhaOrigem { get; set; }
    public DateTime? Data { get; set; }
    public decimal Valor { get; set; }
    public string Descricao { get; set; } = string.Empty;
    public string? CategoriaTexto { get; set; }
    public string? SubcategoriaTexto { get; set; }
    public string? ContaTexto { get; set; }
    public short? ContaId { get; set; }
    public short? CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    public string? TransactionHash { get; set; }
    public int? TransferenciaGrupo { get; set; }
    public string? TransferenciaPapel { get; set; }
    public string? ContaDestinoTexto { get; set; }
    public bool Sintetizada { get; set; }
    /// <summary>
    /// "PENDENTE" on a new instance, with Motivo as nullable text beside it.
    /// </summary>
    public string Situacao { get; set; } = "PENDENTE";
    public string? Motivo { get; set; }
    /// <summary>
    /// Decimal, matching the decimal MovimentacaoId of Movimentacao, and null until a movement id
    /// is set.
    /// </summary>
    public decimal? MovimentacaoIdCriada { get; set; }
    public string? RawJson { get; set; }
}
