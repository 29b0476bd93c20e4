/*
 * Result shapes for a history import: HistoryPreviewResult describes what an import over a date
 * window would find, and HistoryImportResult reports what a run did. Identifying fields are
 * required and init-only, so object initializers must set them and they cannot change later.
 * Counters and lists stay settable, and the lists start empty, so they can be filled in afterward.
 * SkippedAccount appears in both results.
 */
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services;

public sealed class HistoryPreviewResult
{
    public required int ConnectionId { get; init; }
    public required int Days { get; init; }
    public required DateTime From { get; init; }
    public required DateTime To { get; init; }
    public int TotalFound { get; set; }
    public int NewCount { get; set; }
    public int OverlappingManualCount { get; set; }
    public List<InvoicePreview> FaturasToMarkPaid { get; set; } = new();
    public List<SkippedAccount> SkippedAccounts { get; set; } = new();
    public bool AlreadyImported { get; set; }
    /// <summary>
    /// Nullable, so it can stay unset even when AlreadyImported is true; nothing here keeps the two
    /// consistent.
    /// </summary>
    public int? AlreadyImportedDays { get; set; }
    public int EstimatedDurationSec { get; set; }
}

public sealed class InvoicePreview
{
    public required short ContaId { get; init; }
    public required string ContaDes { get; init; }
    public required int MesAno { get; init; }
    public required DateTime DataVencimento { get; init; }
    public required decimal ValorFatura { get; init; }
}

public sealed class SkippedAccount
{
    public required short ContaId { get; init; }
    public required string ContaDes { get; init; }
    public required string Reason { get; init; }
}

public sealed class HistoryImportResult
{
    public required int ConnectionId { get; init; }
    public required int Days { get; init; }
    public required Guid CorrelationId { get; init; }
    public int ImportedTransactions { get; set; }
    public int SkippedByDedup { get; set; }
    public int FaturasMarkedPaid { get; set; }
    public int DurationMs { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<SkippedAccount> SkippedAccounts { get; set; } = new();
}
