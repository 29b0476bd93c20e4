using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

/// <summary>Como o valor do CSV representa o sinal da movimentação.</summary>
public static class MigracaoConvencaoSinal
{
    /// <summary>
    /// These values are camelCase, unlike the upper-case migration status strings, so the two sets
    /// cannot be mixed.
    /// </summary>
    public const string ValorAssinado = "valorAssinado";
    public const string ColunasSeparadas = "colunasSeparadas";
    public const string ColunaTipo = "colunaTipo";
    public const string TudoDespesa = "tudoDespesa";
    public const string TudoReceita = "tudoReceita";
}

/// <summary>Como a planilha organiza os lançamentos: lista tabular ou matriz categoria×mês.</summary>
public static class MigracaoLayout
{
    public const string Tabular = "tabular";
    public const string Matriz = "matriz";
    /// <summary>
    /// Ignorar is a third value alongside the two layouts named in the summary.
    /// </summary>
    public const string Ignorar = "ignorar";
}
