namespace BackupManager.Core.Model;

/// <summary>A file on a storage, as listed by a storage provider.</summary>
public sealed record RemoteFileInfo
{
    public string Name { get; init; } = string.Empty;
    /// <summary>'/'-separated path from the storage root.</summary>
    public string FullPath { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    /// <summary>Null when the storage gives no modification time.</summary>
    public DateTimeOffset? ModifiedUtc { get; init; }
}

/// <summary>A local file to put into an archive.</summary>
public sealed record ScannedFile
{
    public string FullPath { get; init; } = string.Empty;
    /// <summary>'/'-separated path inside the archive.</summary>
    public string ArchivePath { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public DateTime LastWriteTimeUtc { get; init; }
}
