namespace BackupManager.Core.Licensing;

/// <summary>The maker's licensing site: find a paid key, ask for a trial key, weekly check-in.</summary>
/// <exception cref="LicenseOnlineException">Any failure: no connection, an HTTP error or a refusal.</exception>
public interface ILicenseOnlineService
{
    Task<LicenseKeyAnswer> FindPaidKeyAsync(SiteProduct product, string centerCode, string appVersion, CancellationToken cancellationToken);

    Task<LicenseKeyAnswer> RequestTrialAsync(SiteProduct product, string centerCode, string appVersion, CancellationToken cancellationToken);

    Task<LicenseCheckinAnswer> CheckinAsync(string centerCode, string licenseNumber, string? token, string appVersion, CancellationToken cancellationToken);
}

/// <summary>The site's answer about a key. Without a key, <see cref="Message"/> says why.</summary>
public sealed record LicenseKeyAnswer
{
    public bool HasKey { get; init; }
    public string? Key { get; init; }
    /// <summary>"confirm" when the site waits for the owner to confirm a trial at <see cref="ConfirmUrl"/>.</summary>
    public string? Status { get; init; }
    public string? ConfirmUrl { get; init; }
    public string? Message { get; init; }
}

/// <summary>The check-in answer: the token to send with the next check-in.</summary>
public sealed record LicenseCheckinAnswer
{
    public string? Token { get; init; }
}
