namespace BackupManager.Core.Model;

/// <summary>A storage measurement a machine uploads (<c>*.storage.json</c>), signed with the machine key.</summary>
public sealed record StorageUsageReport
{
    public string StorageHost { get; init; } = string.Empty;
    public Guid JobId { get; init; }
    public string? ClientName { get; init; }
    public string MachineName { get; init; } = string.Empty;
    public string JobName { get; init; } = string.Empty;
    /// <summary>Bytes the job's copies take.</summary>
    public long OursBytes { get; init; }
    public long? TotalBytes { get; init; }
    public long? FreeBytes { get; init; }
    /// <summary>Where total and free came from (protocol quota, disk, …); null when unknown.</summary>
    public string? CapacitySource { get; init; }
    public DateTimeOffset MeasuredAtUtc { get; init; }
    public string? StorageId { get; init; }
    public string? Signature { get; init; }
}
