namespace BackupManager.Hub.Services;
using BackupManager.Core.Licensing;

/// <summary>
/// The local cache of the centre's licence state: the key, the known hardware,
/// the clock mark, the announced notice stage and the results of the online checks.
/// </summary>
internal sealed record HubLicenseState
{
    public string? Key { get; init; }

    /// <summary>
    /// Copies made with a with expression share this list, so changing it changes every copy;
    /// record equality compares it by reference, not by contents.
    /// </summary>
    public List<HardwareFact> KnownHardware { get; init; }

    public DateTimeOffset? ClockMarkUtc { get; init; }

    public LicenseNoticeStage AnnouncedStage { get; init; }

    public DateTimeOffset? AnnouncedAtUtc { get; init; }

    public DateTimeOffset? OnlineCheckedAtUtc { get; init; }

    public DateTimeOffset? TrialRequestedAtUtc { get; init; }

    public DateTimeOffset? TrialAttemptAtUtc { get; init; }

    public string? TrialStatus { get; init; }

    public string? TrialConfirmUrl { get; init; }

    public string? CheckinToken { get; init; }

    public DateTimeOffset? CheckinAtUtc { get; init; }

    public string? OnlineMessage { get; init; }
}
