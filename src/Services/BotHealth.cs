namespace BackupManager.Hub.Services;

/// <summary>
/// How the bot is doing right now, for the hub pages.
/// </summary>
public sealed class BotHealth
{
    public DateTimeOffset? LastPollUtc { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>
    /// Polled does not clear this, so it keeps the time of the latest failure after recovery.
    /// </summary>
    public DateTimeOffset? LastErrorUtc { get; private set; }

    /// <summary>null until the command menu was applied at least once.</summary>
    public bool? MenuShown { get; private set; }

    public void Polled(DateTimeOffset at)
    {
        lock (_gate)

        {
            LastPollUtc = at;

            // Healthy means the last contact succeeded, not that one ever did.
            LastError = null;
        }
    }

    public void MenuApplied(bool shown, DateTimeOffset at)
    {
        lock (_gate)
        {
            MenuShown = shown;

            // A successful menu call counts as contact when no poll has been recorded yet.
            LastPollUtc ??= at;
        }
    }

    /// <summary>
    /// LastPollUtc is kept, so the page shows the last good contact next to the error.
    /// </summary>
    public void Failed(string error, DateTimeOffset at)
    {
        lock (_gate)
        {
            LastError = error;
            LastErrorUtc = at;
        }
    }

    /// <summary>
    /// All writes go through this one lock.
    /// </summary>
    private readonly object _gate = new();
}
