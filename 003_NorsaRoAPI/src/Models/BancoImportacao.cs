using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorsaRo.API.Models;

/// <summary>
/// One import layout per bank and account type; a bank can have several.
/// </summary>
public class BancoImportacao
{
    [Key]
    public short BancoImportacaoId { get; set; }

    public short BancoId { get; set; }

    // GeneXus "Tipo_Conta_Importacao": 'C' conta corrente, 'P' poupança, 'A' ambos.
    // GeneXus sempre materializa strings como empty-string, nunca NULL.
    [StringLength(1)]
    public string? ContaTipo { get; set; }

    /// <summary>
    /// A comma-separated list with no spaces, limited to 50 characters.
    /// </summary>
    [StringLength(50)]
    public string? Formatos { get; set; }   // ex: "PDF,CSV"

    /// <summary>
    /// Descrição estruturada das colunas do CSV deste banco. Contrato:
    ///
    /// Campos ROOT:
    ///   delimiter, encoding, skipRows, skipRowsBeforeData, mapAllColumns.
    ///
    /// `columns` (array, ordem física 0-based):
    ///   Estrutura base: { index, originalName, destinationField, nameIndex, numberFormat }.
    ///
    ///   Campos opcionais (presentes apenas em bancos com CSV multi-layout — ex.: Nubank
    ///   conta vs cartão com layouts diferentes no mesmo banco):
    ///     • destinationFieldIndex (int | null): quando preenchido, vira o campo de destino
    ///       em vez de destinationField. Motivo: bancos com layouts diferentes usam números
    ///       posicionais diferentes para o mesmo campo lógico (engine não pode inferir
    ///       semântica de posição automaticamente). Quando null/ausente, case a destinationField.
    ///       Sinal reverso `index = -1` em destinationFieldIndex ⇒ coluna legítima de formato
    ///       divergente, DROP explícito (ex.: 6ª coluna tipo "Descrição" no Nubank que NÃO
    ///       é mapeada).
    ///     • matchOriginalName (bool | null): quando presente, é obrigatório o CSV ter uma
    ///       coluna cujo header bate exatamente este texto na posição index. É o guard clause
    ///       que permite lookahead determinístico ao preparar a planilha para o LLM (pré-DB
    ///       cleanup de variações cabeçalho) e impede shift de coluna no mapping por cegamento.
    ///
    /// Campos esperados em destinationField / destinationFieldIndex (nomes alinhados com o
    /// SQLite e com GenericCsvParser): dataEmissao, documento, nrDocumento, identificacao,
    /// valorLancamento.
    /// </summary>
    public string? CsvLayout { get; set; }

    /// <summary>
    /// Text prompt for this layout only, not limited in length here.
    /// </summary>
    public string? AiPrompt { get; set; }

    /// <summary>
    /// Convenção de sinal do CSV. Valores aceitos:
    ///
    ///   "always_negative"  → coluna X tem estrutura por sublinhado
    ///                        ("X" = linha coluna; ">X" = linha débito; "<X" = linha
    ///                        crédito). O prefixo `<` indica sinal positivo (entrada);
    ///                        `>` ou ausência indica sinal negativo (despesa). O backend
    ///                        preserva o sublinhado durante o sync a pedido do desktop e
    ///                        desloca a recomposição do sinal para um endpoint dedicado
    ///                        que o desktop invoca pontualmente.
    ///   "always_positive"  → CSV não usa estrutura; sinal deve ser inferido pelo parser.
    ///   "has_sign"         → CSV já traz o sinal explicitamente (ex.: "-50.00", "1,234.56-").
    ///   null               → fallback do parser (continua inferindo como nos seeders).
    /// </summary>
    [StringLength(20)]
    public string? CsvSignConvention { get; set; }

    [ForeignKey("BancoId")]
    public virtual Banco Banco { get; set; } = null!;
}
