/*
 * Holds one client's summary as a row whose properties are all init-only, so values are fixed once
 * the object initializer ends; non-nullable strings default to empty rather than null.
 */
namespace BackupManager.Hub.Data;

public sealed class ClientRow
{
    public string ClientName { get; init; } = string.Empty;
    public long Blocked { get; init; }
    public string? BlockedReason { get; init; }
    public long JobCount { get; init; }
    public long RecentFailures { get; init; }
    public int? LastStatus { get; init; }
    public string LastReportUtcText { get; init; } = string.Empty;
    public string? LastError { get; init; }
    public long LastArchiveSizeBytes { get; init; }
    public long StoredBytes { get; init; }
    public long? ExpectedIntervalMinutes { get; init; }
    public bool NoActiveJobs { get; init; }
}
