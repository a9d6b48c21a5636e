namespace BackupManager.Core.Updates;

/// <summary>Update state of one product (the Hub or the program on the machines).</summary>
public sealed record UpdateInfo
{
    public string CurrentVersion { get; init; } = string.Empty;
    /// <summary>A version on the update site newer than the current one; null when there is none or it is unknown.</summary>
    public string? AvailableVersion { get; init; }
    public DateTimeOffset? AvailableReleaseDate { get; init; }
    /// <summary>The latest version on the update site, newer or not.</summary>
    public string? LatestVersion { get; init; }
    public bool CanInstall { get; init; }
    public string? CannotInstallReason { get; init; }
    public bool InProgress { get; init; }
    public int? DownloadPercent { get; init; }
    public string? InstallerLogPath { get; init; }
    public string? LastCheckError { get; init; }
    public DateTimeOffset? LastCheckedUtc { get; init; }
    /// <summary>Outcome of the last install or start, shown until the next one.</summary>
    public string? Message { get; init; }
    public UpdatePhase Phase { get; init; }
}
