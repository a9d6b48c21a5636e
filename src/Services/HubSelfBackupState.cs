/*
 * Immutable records describing backup archives: HubSelfBackupState holds a list of
 * HubSelfBackupRecord entries together with the last success time, the last attempt time and the
 * last error text, and each record carries one archive's identity, type, chain position, sizes,
 * checksum and creation time.
 */
using BackupManager.Core.Model;

namespace BackupManager.Hub.Services;

public sealed record HubSelfBackupState
{
    /// <summary>
    /// Defaults to an empty list, so a state with no archives never exposes a null collection.
    /// </summary>
    public IReadOnlyList<HubSelfBackupRecord> Items { get; init; } = [];
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public string? LastError { get; init; }
}

public sealed record HubSelfBackupRecord
{
    /// <summary>
    /// With the parameterless constructor, an object initializer must set FileName and
    /// CreatedAtUtc, because both are required.
    /// </summary>
    public HubSelfBackupRecord() { }

    /// <summary>
    /// This constructor counts as setting the required members. FileCount is not among its
    /// parameters, so it stays 0 unless an initializer also sets it.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public HubSelfBackupRecord(Guid backupId, BackupType type, Guid? chainId, int chainIndex, string? machineName,
        string fileName, long originalSizeBytes, long archiveSizeBytes, string? checksumSha256, DateTimeOffset createdAtUtc)
        => (BackupId, Type, ChainId, ChainIndex, MachineName, FileName, OriginalSizeBytes, ArchiveSizeBytes, ChecksumSha256, CreatedAtUtc)
            = (backupId, type, chainId, chainIndex, machineName, fileName, originalSizeBytes, archiveSizeBytes, checksumSha256, createdAtUtc);

    public Guid BackupId { get; init; }
    public string? MachineName { get; init; }
    public long OriginalSizeBytes { get; init; }
    public string? ChecksumSha256 { get; init; }
    public required string FileName { get; init; }
    public Guid? ChainId { get; init; }
    public int ChainIndex { get; init; }
    public BackupType Type { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public long FileCount { get; init; }
    public long ArchiveSizeBytes { get; init; }
}
