/*
 * Data classes that hold the result of comparing a SQLite database with the server's data. Each
 * table gets its own list of schema, missing-row and value differences, and the report adds them
 * up across all tables. Separate slots hold the detailed movimentação check, its error message,
 * and the fixed-expense counts.
 */
using System.Collections.Generic;

namespace NorsaRo.API.Services;

public class ComparisonReport
{
    public string SourceFile { get; set; } = "";
    public string Platform { get; set; } = "";
    public short UsuarioId { get; set; }
    public string SqliteUserName { get; set; } = "";
    public DateTime GeneratedAt { get; set; }
    public List<TableComparisonResult> Tables { get; set; } = new();

    /// <summary>
    /// Adds the columns found on only one side, counting both directions, over all tables. For
    /// example, tables with 1+0 and 2+1 such columns give 4. Like the other totals, it is worked
    /// out again on every read from the current Tables list.
    /// </summary>
    public int TotalSchemaDiffs => Tables.Sum(t => t.OnlyInSqlite.Count + t.OnlyInServer.Count);
    public int TotalMissingOnServer => Tables.Sum(t => t.MissingOnServer.Count);
    public int TotalMissingOnDevice => Tables.Sum(t => t.MissingOnDevice.Count);
    public int TotalValueMismatches => Tables.Sum(t => t.ValueMismatches.Count);

    /// <summary>
    /// The detailed result and its error text are set independently, so a reader should check both
    /// for null.
    /// </summary>
    public MovimentacaoDeepResult? MovimentacaoDeep { get; set; }
    public string? MovimentacaoDeepError { get; set; }
    public DespesaFixaComparisonResult? DespesaFixaResult { get; set; }
}

public class TableComparisonResult
{
    public string TableName { get; set; } = "";
    public string? Error { get; set; }
    public int SqliteRowCount { get; set; }
    public int ServerRowCount { get; set; }
    public List<SchemaColumn> OnlyInSqlite { get; set; } = new();
    public List<SchemaColumn> OnlyInServer { get; set; } = new();
    public List<MissingRow> MissingOnServer { get; set; } = new();
    public List<MissingRow> MissingOnDevice { get; set; } = new();
    public List<RowMismatch> ValueMismatches { get; set; } = new();

    /// <summary>
    /// Error and the two row counts play no part here. A table whose SqliteRowCount differs from
    /// ServerRowCount, but whose lists are all empty, reports no issues.
    /// </summary>
    public bool HasIssues =>
        MissingOnServer.Count > 0 || MissingOnDevice.Count > 0 || ValueMismatches.Count > 0 ||
        OnlyInSqlite.Count > 0 || OnlyInServer.Count > 0;

    public string StatusEmoji
    {
        get
        {
            // The checks run in order, so an error outranks everything else. Only the three row
            // lists can push a table to the red marker. With 11 rows missing on the server it
            // turns red; with exactly 10 it gets the warning marker. Schema-only differences can
            // reach the warning marker but never red.
            if (Error != null)
                return "❌";
            if (!HasIssues)
                return "✅";
            if (MissingOnServer.Count > 10 || MissingOnDevice.Count > 10 || ValueMismatches.Count > 10)
                return "🔴";
            return "⚠️";
        }
    }
}

public class SchemaColumn
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public bool IsPK { get; set; }
}

public class MissingRow
{
    /// <summary>
    /// SyncId is the key used to match a row across the two databases.
    /// </summary>
    public string SyncId { get; set; } = "";
    public string Sample { get; set; } = "";
}

public class RowMismatch
{
    public string SyncId { get; set; } = "";
    /// <summary>
    /// A row appears once, with one entry per column whose values differ.
    /// </summary>
    public List<ValueMismatch> Mismatches { get; set; } = new();
}

public class ValueMismatch
{
    public string Column { get; set; } = "";
    public string SqliteValue { get; set; } = "";
    public string ServerValue { get; set; } = "";
}

public class MovimentacaoDeepResult
{
    public int SqliteCount { get; set; }
    public int ServerCount { get; set; }
    public List<StatusMismatch> StatusMismatches { get; set; } = new();
    public List<MovimentacaoValueMismatch> ValueMismatches { get; set; } = new();
    public List<DateMismatch> DateMismatches { get; set; } = new();
    public List<MovimentacaoSummary> MissingOnServer { get; set; } = new();
    public List<MovimentacaoSummary> MissingOnDevice { get; set; } = new();
}

public class StatusMismatch
{
    public string SyncId { get; set; } = "";
    public string Desc { get; set; } = "";
    public double Valor { get; set; }
    public bool SqliteStatus { get; set; }
    public bool ServerStatus { get; set; }
}

public class MovimentacaoValueMismatch
{
    public string SyncId { get; set; } = "";
    public string Desc { get; set; } = "";
    public double SqliteValor { get; set; }
    public double ServerValor { get; set; }
}

public class DateMismatch
{
    public string SyncId { get; set; } = "";
    public string Desc { get; set; } = "";
    public string SqliteDate { get; set; } = "";
    public string ServerDate { get; set; } = "";
}

public class MovimentacaoSummary
{
    public string SyncId { get; set; } = "";
    public string Desc { get; set; } = "";
    public double Valor { get; set; }
    public bool Status { get; set; }
    public string Data { get; set; } = "";
}

public class DespesaFixaComparisonResult
{
    public int ServerTemplateCount { get; set; }
    public int SqliteFixedExpenseCount { get; set; }
}
