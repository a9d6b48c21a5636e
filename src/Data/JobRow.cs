/*
 * Carries one job's figures: names and counts are init-only, while last status, stored bytes and
 * kept count have setters and can be filled in after construction.
 */
namespace BackupManager.Hub.Data;

public sealed class JobRow
{
    /// <summary>
    /// null! only silences nullable warnings, so these stay null unless an initializer sets them.
    /// </summary>
    public string ClientKey { get; init; } = null!;
    public string ClientName { get; init; } = null!;
    public string JobName { get; init; } = null!;
    public string LastRunUtcText { get; init; } = string.Empty;
    public long RunCount { get; init; }
    public long RecentFailures { get; init; }
    public int? LastStatus { get; set; }
    public long? StoredBytes { get; set; }
    public long BackupsKept { get; set; }
}
