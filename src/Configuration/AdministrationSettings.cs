namespace BackupManager.Hub.Configuration;

/// <summary>
/// The administrator's login and the hashes that prove the password and the recovery code
/// (AdminPassword, AdminRecovery); neither is stored in plain text.
/// </summary>
public sealed record AdministrationSettings
{
    /// <summary>Login "admin", no password yet: the Login page stays closed until one is set.</summary>
    public static readonly AdministrationSettings Default = new();

    public string Login { get; init; } = "admin";

    public string? PasswordHash { get; init; }

    public string? RecoveryCodeHash { get; init; }
}
