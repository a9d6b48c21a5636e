/*
 * Record of one storage entry's usage; the five identifying strings are required, so every object
 * initializer must set each, while base, total and free figures, source and storage id are
 * optional.
 */
namespace BackupManager.Hub.Data;

public sealed record StorageUsageRow
{
    public required string StorageKey { get; init; }
    public required string ClientKey { get; init; }
    public required string ClientName { get; init; }
    public required string MachineName { get; init; }
    public required string JobName { get; init; }
    public long LatestBytes { get; init; }
    public DateTimeOffset LatestAtUtc { get; init; }
    public long? BaseBytes { get; init; }
    public DateTimeOffset? BaseAtUtc { get; init; }
    public long? TotalBytes { get; init; }
    public long? FreeBytes { get; init; }
    public string? Source { get; init; }
    public string? StorageId { get; init; }
}
