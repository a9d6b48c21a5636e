namespace BackupManager.Core.Licensing;

/// <summary>One right to work; null <see cref="ExpiresAtUtc"/> never ends.</summary>
public sealed record LicenseEntitlement
{
    public LicenseSource Source { get; init; }
    public LicenseData? License { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public string? CenterCode { get; init; }
}
