/*
 * Holds one report's listing fields as init-only properties; strings default to empty,
 * WarningsJson to an empty JSON array, and Status, BackupType and ErrorMessage stay null when
 * unset.
 */
namespace BackupManager.Hub.Data;

public sealed class ReportRow
{
    public int Kind { get; init; }
    public string ReportId { get; init; } = string.Empty;
    public string CreatedAtUtcText { get; init; } = string.Empty;
    public string ClientName { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string JobName { get; init; } = string.Empty;
    public int? Status { get; init; }
    public int? BackupType { get; init; }
    public long FileCount { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public string WarningsJson { get; init; } = "[]";
    public string? ErrorMessage { get; init; }
}
