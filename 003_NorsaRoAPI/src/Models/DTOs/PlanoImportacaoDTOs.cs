using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

public class PlanoImportacao
{
    /// <summary>Versão do schema do plano.</summary>
    public int Versao { get; set; } = 1;

    /// <summary>Formato de origem: "xlsx" ou "csv".</summary>
    public string Formato { get; set; } = "";

    /// <summary>
    /// Uma entrada por aba (sheet do XLSX ou o único arquivo CSV), na ordem do arquivo.
    /// </summary>
    public List<PlanoAba> Abas { get; set; } = new();

    public PlanoColunas Colunas { get; set; } = new();
    public PlanoFormatos Formatos { get; set; } = new();
    public PlanoSinal Sinal { get; set; } = new();
    public PlanoTransferencias Transferencias { get; set; } = new();
    public List<PlanoRegraIgnorar> Ignorar { get; set; } = new();

    // Faixa de datas do upload.
    public PlanoPeriodo Periodo { get; set; } = new();
    public List<PlanoContaDetectada> ContasDetectadas { get; set; } = new();
    public List<PlanoCategoriaDetectada> CategoriasDetectadas { get; set; } = new();
    public List<string> Avisos { get; set; } = new();
    // Resumo em linguagem natural do plano.
    public string Resumo { get; set; } = "";
    // Confiança da detecção (0..1).
    public decimal Confianca { get; set; }
    // Se o plano foi refinado por IA.
    public bool RefinadoPorIa { get; set; }
    public bool CategoriasMapeadasPorIa { get; set; }
    // Chave de perfil casado.
    public string? PerfilKey { get; set; }
}

public class PlanoAba
{
    public string Nome { get; set; } = "";
    public bool Usar { get; set; } = true;
    // Layout desta aba: "tabular" (1 linha = 1 lançamento) ou "matriz" (1 linha = 1 despesa,
    // colunas = meses).
    public string Layout { get; set; } = "tabular";
    /// <summary>
    /// Column indexes used as category columns when Layout is "matriz"; ignored for "tabular".
    /// </summary>
    public List<int> MatrizColunasCategoria { get; set; } = new();

    /// <summary>
    /// Header and data-start rows are separate so title rows above the header can be skipped.
    /// </summary>
    public int LinhaCabecalho { get; set; }
    public int LinhaInicioDados { get; set; }
    public int TotalLinhas { get; set; }
    public int TotalColunas { get; set; }
    /// <summary>
    /// Última linha de dados; <c>-1</c> significa "nenhuma achada até agora".
    /// </summary>
    public int LinhaFimDados { get; set; } = -1;
    public List<string> Cabecalhos { get; set; } = new();
    /// <summary>
    /// Nullable because only the matrix layout needs a date column.
    /// </summary>
    public int? MatrizColunaData { get; set; }

    /// <summary>
    /// Conta-dono desta aba.
    /// </summary>
    public string? ContaDaAba { get; set; }
}

public class PlanoColunas
{
    public int? Data { get; set; }
    public int? Descricao { get; set; }
    /// <summary>Coluna única de valor.</summary>
    public int? Valor { get; set; }
    /// <summary>Coluna de saída/débito (colunas separadas).</summary>
    public int? Saida { get; set; }
    /// <summary>Coluna de entrada/crédito (colunas separadas).</summary>
    public int? Entrada { get; set; }
    public int? Categoria { get; set; }
    public int? Subcategoria { get; set; }
    public int? Conta { get; set; }
    public int? Tipo { get; set; }
    /// <summary>Coluna de saldo acumulado.</summary>
    public int? SaldoAcumulado { get; set; }
}

public class PlanoFormatos
{
    /// <summary>dd/MM/yyyy, MM/dd/yyyy, d-MMM-yy, yyyy-MM-dd, serial (número Excel/OLE), etc.</summary>
    public string? Data { get; set; }
    /// <summary>"," ou "." (separador decimal)</summary>
    public string? Decimal { get; set; }
    public string? Moeda { get; set; }
    /// <summary>
    /// Set when the date format cannot be told apart, such as dd/MM versus MM/dd with days up to
    /// 12.
    /// </summary>
    public bool DataAmbigua { get; set; }
}

public class PlanoSinal
{
    /// <summary>
    /// Inverter flips the sign of imported values on top of the chosen convention.
    /// </summary>
    public bool Inverter { get; set; }

    /// <summary>
    /// Convenção de débito/crédito da fonte.
    /// </summary>
    public string Convencao { get; set; } = "valorAssinado";

    /// <summary>Textos da descrição tratados como despesa.</summary>
    public List<string> TextosDespesa { get; set; } = new();

    /// <summary>Textos da descrição tratados como receita.</summary>
    public List<string> TextosReceita { get; set; } = new();
}

public class PlanoTransferencias
{
    /// <summary>Se transferências entre contas devem ser detectadas.</summary>
    public bool Detectar { get; set; } = true;
    /// <summary>Janela (dias) para parear saída/entrada de mesmo valor entre contas distintas.</summary>
    public int JanelaDias { get; set; } = 2;
    public int ParesDetectados { get; set; }
    /// <summary>
    /// Synthesized legs are counted apart from detected pairs.
    /// </summary>
    public int PernasSintetizadas { get; set; }
}

/// <summary>Regra usada para pular campos ou linhas durante a extração.</summary>
public class PlanoRegraIgnorar
{
    public string Tipo { get; set; } = "";
    public string? Valor { get; set; }
    public string? Descricao { get; set; }
}

public class PlanoContaDetectada
{
    public string Nome { get; set; } = "";
    public int Ocorrencias { get; set; }
    /// <summary>
    /// "criar" = conta nova, "existente" = já existe.
    /// </summary>
    public string Acao { get; set; } = "criar";
    /// <summary>
    /// Filled when Acao is "existente"; null when the account is to be created.
    /// </summary>
    public short? ContaId { get; set; }
    /// <summary>
    /// "C" = corrente, "P" = poupança.
    /// </summary>
    public string? TipoSugerido { get; set; } = "C";
}

public class PlanoCategoriaDetectada
{
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = "S";
    public int Ocorrencias { get; set; }
    /// <summary>
    /// "criar" = categoria nova, "existente" = já existe com mesmo nome+tipo.
    /// </summary>
    public string Acao { get; set; } = "criar";
    public short? CategoriaId { get; set; }
    /// <summary>
    /// "planilha" = extraída da planilha, "nova" = criada na hora.
    /// </summary>
    public string Origem { get; set; } = "nova";
    public string? Subcategoria { get; set; }

    /// <summary>
    /// Set when the same category name should exist as both expense and income types.
    /// </summary>
    public bool CriarAmbosTipos { get; set; }

    public short? SubcategoriaId { get; set; }
    public string? SugestaoConsolidacao { get; set; }
    /// <summary>
    /// Sum of values over the occurrences of this category in the upload.
    /// </summary>
    public decimal SomaValores { get; set; }
}

/// <summary>
/// Intervalo de datas coberto pelo upload.
/// </summary>
public class PlanoPeriodo
{
    public DateTime? Inicio { get; set; }
    public DateTime? Fim { get; set; }
}

public class MigracaoAmostraDTO
{
    /// <summary>"xlsx" ou "csv" — define se o viewer renderiza abas ou tabela única.</summary>
    public string Formato { get; set; } = "";
    public List<MigracaoAmostraAba> Abas { get; set; } = new();
}

public class MigracaoAmostraAba
{
    public string Nome { get; set; } = "";
    /// <summary>Sub-amostra das linhas da aba.</summary>
    public List<List<string>> Linhas { get; set; } = new();
    public int TotalLinhas { get; set; }
    public int TotalColunas { get; set; }
}

public class MigracaoUploadResultDTO
{
    public int MigracaoImportacaoId { get; set; }
    public PlanoImportacao? Plano { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// true quando o plano vem de reaproveitamento de uma importacao anterior.
    /// </summary>
    public bool Reaproveitado { get; set; }
    /// <summary>
    /// Erro is nullable and Status is a free string, so callers check both.
    /// </summary>
    public string? Erro { get; set; }
    public string NomeArquivo { get; set; } = "";
}
