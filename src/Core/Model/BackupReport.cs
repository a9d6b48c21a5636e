namespace BackupManager.Core.Model;

/// <summary>
/// A report a machine uploads after a run or as a sign of life (<c>*.report.json</c>), optionally
/// signed with the machine key.
/// </summary>
public sealed record BackupReport
{
    public Guid ReportId { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public ReportKind Kind { get; init; }
    public string? ClientName { get; init; }
    public string MachineName { get; init; } = string.Empty;
    public string? AppVersion { get; init; }
    public Guid? JobId { get; init; }
    public string? JobName { get; init; }
    public Guid? RunId { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public BackupStatus? Status { get; init; }
    public BackupType? BackupType { get; init; }
    public long FileCount { get; init; }
    public long TotalBytes { get; init; }
    public long ArchiveSizeBytes { get; init; }
    public string? ArchiveFileName { get; init; }
    public string? RemotePath { get; init; }
    public int BackupsKept { get; init; }
    public long StoredBytes { get; init; }
    public TimeSpan ExpectedInterval { get; init; }
    public int AttemptsMade { get; init; }
    public Errors.ErrorCategory? ErrorCategory { get; init; }
    public string? ErrorMessage { get; init; }
    public string? TechnicalDetails { get; init; }
    public IReadOnlyList<string>? Warnings { get; init; }
    public string? StorageHost { get; init; }
    /// <summary>The machine's job list; null when the report carries none.</summary>
    public IReadOnlyList<ReportedJob>? Jobs { get; init; }
    /// <summary>Machine-key signature of the report.</summary>
    public string? Signature { get; init; }
    /// <summary>Machine-key signature of <see cref="Jobs"/> alone.</summary>
    public string? JobsSignature { get; init; }
}

/// <summary>One job of a machine's job list.</summary>
public sealed record ReportedJob
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool Enabled { get; init; }
}
