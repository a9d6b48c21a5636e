namespace BackupManager.Core.Model;

// The numbers are stored in the Hub database and compared raw (HubTelegramBot: kinds 2 and 3 are
// problems whatever the status; statuses 4, 5, 6 are problems and 4 is a failure). Never renumber.
// The data layer and the overview spell one value two ways (BackupRun / Snapshot, Success /
// Completed): the second names are equal to the first, so both count the same reports.

/// <summary>Kind of a report a machine uploads.</summary>
public enum ReportKind
{
    /// <summary>A run of a backup job.</summary>
    BackupRun = 0,
    Restore = 1,
    /// <summary>A scheduled run that did not happen (machine off, service stopped).</summary>
    Miss = 2,
    /// <summary>A sign of life sent because something is wrong; always a problem.</summary>
    Heartbeat = 3,
    /// <summary>The start of a job's run (its checks before copying).</summary>
    Startup = 4,
    /// <summary>A finished copy of a job: the run of a backup job.</summary>
    Snapshot = BackupRun,
}

/// <summary>Outcome of a run; 0–3 are good, 4–6 are problems.</summary>
public enum BackupStatus
{
    Success = 0,
    Warning = 1,
    /// <summary>The copy was written and checked against the storage.</summary>
    Verified = 2,
    Completed = Success,
    Failed = 4,
    Interrupted = 5,
    /// <summary>The checks before copying failed, nothing was copied.</summary>
    PreflightFailed = 6,
}

/// <summary>Full copy, or only what changed since the previous copy of the chain.</summary>
public enum BackupType
{
    Full = 0,
    Incremental = 1,
}
