/*
 * Holds one machine and job pairing's latest state as init-only properties; text fields default to
 * empty strings, while LastStatus and LastError stay null when unset.
 */
namespace BackupManager.Hub.Data;

public sealed class MachineJobRow
{
    public string MachineName { get; init; } = string.Empty;
    public string JobName { get; init; } = string.Empty;
    public bool Disabled { get; init; }
    public int? LastStatus { get; init; }
    public string LastReportId { get; init; } = string.Empty;
    public string LastRunUtcText { get; init; } = string.Empty;
    public string? LastError { get; init; }
    public long StoredBytes { get; init; }
    public long BackupsKept { get; init; }
    public long ExpectedIntervalMinutes { get; init; }
    public long RunCount { get; init; }
}
