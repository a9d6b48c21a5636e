namespace BackupManager.Core.Licensing;

/// <summary>The result of <see cref="LicensePolicy.Evaluate"/>.</summary>
public sealed record LicenseStanding
{
    public LicenseState State { get; init; }
    public bool CanWork { get; init; }
    public bool IsTrial { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    /// <summary>The later time the center has already seen, when the clock now reads earlier.</summary>
    public DateTimeOffset? ClockBehindOfUtc { get; init; }
    /// <summary>The right the state rests on; for an ended licence, the last one to end.</summary>
    public LicenseEntitlement? Entitlement { get; init; }
}
