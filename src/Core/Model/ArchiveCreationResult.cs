namespace BackupManager.Core.Model;

/// <summary>Result of <see cref="Abstractions.IArchiveWriter.WriteAsync"/>.</summary>
public sealed record ArchiveCreationResult
{
    /// <summary>Local path of the written archive.</summary>
    public string ArchivePath { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public long OriginalSizeBytes { get; init; }
    public long ArchiveSizeBytes { get; init; }
    /// <summary>Lower-case hex SHA-256 of the archive file.</summary>
    public string ChecksumSha256 { get; init; } = string.Empty;
    /// <summary>Stored beside the archive as <c>&lt;file&gt;.meta.json</c>.</summary>
    public ArchiveMetadata Metadata { get; init; } = new();
}

/// <summary>Description of an archive kept beside it on the storage.</summary>
public sealed record ArchiveMetadata
{
    public string MachineName { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; }
    public long FileCount { get; init; }
    public long OriginalSizeBytes { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public string ChecksumSha256 { get; init; } = string.Empty;
    public bool Encrypted { get; init; }
}
