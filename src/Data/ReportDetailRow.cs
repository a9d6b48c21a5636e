/*
 * Holds every field of one stored report as init-only properties, covering all of the listing
 * row's columns and adding receipt time, alias, version, run id, timings, paths, attempts, error
 * category and technical details.
 */
namespace BackupManager.Hub.Data;

public sealed class ReportDetailRow
{
    public int Kind { get; init; }
    public string ReportId { get; init; } = string.Empty;
    public string CreatedAtUtcText { get; init; } = string.Empty;
    public string ReceivedAtUtcText { get; init; } = string.Empty;
    public string ClientName { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string MachineAlias { get; init; } = string.Empty;
    public string AppVersion { get; init; } = string.Empty;
    public string JobName { get; init; } = string.Empty;
    public string RunId { get; init; } = string.Empty;
    /// <summary>
    /// Start and completion times are nullable text, unlike creation and receipt times, which
    /// default to empty.
    /// </summary>
    public string? StartedAtUtcText { get; init; }
    public string? CompletedAtUtcText { get; init; }
    public int? Status { get; init; }
    public int? BackupType { get; init; }
    public long FileCount { get; init; }
    public long TotalBytes { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public string? ArchiveFileName { get; init; }
    public string? RemotePath { get; init; }
    public long BackupsKept { get; init; }
    public long AttemptsMade { get; init; }
    public int? ErrorCategory { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>
    /// Defaults to an empty JSON array, so parsing an unset value yields no warnings instead of
    /// failing on empty text.
    /// </summary>
    public string WarningsJson { get; init; } = "[]";
    public string? TechnicalDetails { get; init; }
    public string? StorageHost { get; init; }
}
