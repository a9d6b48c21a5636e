/*
 * Plain data shapes for the hub's data layer, with no logic except one derived property. Every
 * property is init-only, so values are fixed once an object is built. Times are held as text, not
 * as DateTime, so any parsing is left to the code that reads them. The records compare by value,
 * while RecipientRow and QueuedMessage are classes and compare by reference.
 */
namespace BackupManager.Hub.Data;

public sealed record MachineRow
{
    public string ClientKey { get; init; } = string.Empty;
    public string MachineKey { get; init; } = string.Empty;
    public string? ClientName { get; init; }
    public string MachineName { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public string IssuedAtUtcText { get; init; } = string.Empty;
    public string ExpiresAtUtcText { get; init; } = string.Empty;
    public string? LastSeenUtcText { get; init; }
    public string? AppVersion { get; init; }
    public bool ReissueAllowed { get; init; }
}

public sealed record SeatRow
{
    public string PublicKey { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    public string FirstGrantedUtcText { get; init; } = string.Empty;
    public string GrantedAtUtcText { get; init; } = string.Empty;
    public string ExpiresAtUtcText { get; init; } = string.Empty;
    public string LicenseNumber { get; init; } = string.Empty;
    public long LicenseRevision { get; init; }
    public string? ReleasedAtUtcText { get; init; }
    public long? ReleaseOrder { get; init; }
    public string GrantJson { get; init; } = string.Empty;
}

public sealed record RejectedRow
{
    public string Path { get; init; } = string.Empty;
    public string OriginalPath { get; init; } = string.Empty;
    public string? ClientName { get; init; }
    public string? MachineName { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string RejectedAtUtcText { get; init; } = string.Empty;
}

/// <summary>
/// A class rather than a record, so two instances with equal fields are still unequal under Equals.
/// </summary>
public sealed class RecipientRow
{
    public long Id { get; init; }
    public string ChannelCode { get; init; } = "telegram";
    /// <summary>
    /// Not stored: each read parses ChannelCode through ChannelNames.Parse, so with the default
    /// code "telegram" that is the text parsed.
    /// </summary>
    public Hub.Notifications.HubChannel Channel => Hub.Notifications.ChannelNames.Parse(ChannelCode);
    public string ChatId { get; init; } = string.Empty;
    public string? UserName { get; init; }
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Enabled and Admin are numbers, not bools like MachineRow.ReissueAllowed, so callers must
    /// test the value themselves.
    /// </summary>
    public long Enabled { get; init; }
    public long Admin { get; init; }
    /// <summary>
    /// Both lists stay as single comma-separated strings, empty by default; splitting them is up to
    /// the caller.
    /// </summary>
    public string ClientsCsv { get; init; } = string.Empty;
    public string EventsCsv { get; init; } = string.Empty;
}

public sealed class QueuedMessage
{
    public long Id { get; init; }
    public string ChannelCode { get; init; } = "telegram";
    public string ChatId { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    /// <summary>
    /// Attempts is carried as read; nothing here increments or limits it.
    /// </summary>
    public long Attempts { get; init; }
}

public sealed record HubSummary
{
    public long ClientCount { get; init; }
    public long BlockedCount { get; init; }
    public long JobCount { get; init; }
    public long FailuresLastDay { get; init; }
    public long SuccessLastDay { get; init; }
    public long BytesLastDay { get; init; }
    public long StoredBytesTotal { get; init; }
    public long SilentClients { get; init; }
    public long RejectedLastDay { get; init; }
}
