using BackupManager.Core.Model;

namespace BackupManager.Hub.Web;

public sealed record CalendarReport
{
    /// <summary>
    /// Unset strings here default to empty, never null.
    /// </summary>
    public string ReportId { get; init; } = string.Empty;

    public string ClientKey { get; init; } = string.Empty;

    public string ClientName { get; init; } = string.Empty;

    public string MachineName { get; init; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; init; }

    public ReportKind Kind { get; init; }

    /// <summary>
    /// Nullable, unlike Kind, so a report may carry no backup status.
    /// </summary>
    public BackupStatus? Status { get; init; }

    public string? JobName { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>La taille de l'archive, en octets.</summary>
    public long ArchiveSizeBytes { get; init; }

    /// <summary>L'intervalle attendu entre deux sauvegardes du job, en minutes.</summary>
    public long ExpectedIntervalMinutes { get; init; }

    public string? JobId { get; init; }
}

/// <summary>Une case du calendrier : un jour d'une année d'un poste, et ce qu'il en est.</summary>
public sealed record CalendarDay(
    DateOnly Date,
    DayState State,
    int Proven,
    int Failed,
    int Missed,
    string? Problem)
{
    /// <summary>
    /// Declared outside the positional parameters, so it stays false unless set in an initializer
    /// or a with expression.
    /// </summary>
    public bool Recovered { get; init; }
}

/// <summary>Un poste avec toutes ses journées de l'année.</summary>
public sealed record CalendarMachine
{
    /// <summary>
    /// ClientKey, ClientName, MachineName, Jobs and Days are required, so no machine can be built
    /// without them.
    /// </summary>
    public required string ClientKey { get; init; }

    public required string ClientName { get; init; }

    public required string MachineName { get; init; }

    public string? Alias { get; init; }

    /// <summary>
    /// Only a null Alias falls back to MachineName; an empty Alias gives an empty title.
    /// </summary>
    public string Title => Alias ?? MachineName;

    public required string Jobs { get; init; }

    /// <summary>Une case par jour, dans l'ordre de date.</summary>
    public required IReadOnlyList<CalendarDay> Days { get; init; }

    public DateTimeOffset? LastAtUtc { get; init; }

    public DayState LastState { get; init; }

    public DateTimeOffset? LastProvenUtc { get; init; }

    public bool Silent { get; init; }

    public bool Hot { get; init; }

    public string FailedJobs { get; init; } = string.Empty;

    public DateTimeOffset? FailedAtUtc { get; init; }
}

/// <summary>Un poste qui réclame une action : ce qui apparaît dans l'encadré « à vérifier aujourd'hui ».</summary>
public sealed record CalendarIssue
{
    public required CalendarMachine Machine { get; init; }

    public required DayState State { get; init; }

    public string? JobName { get; init; }

    public required string Text { get; init; }

    public string? Detail { get; init; }

    public DateTimeOffset? AtUtc { get; init; }

    public string? ReportId { get; init; }
}
