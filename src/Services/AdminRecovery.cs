using System.Security.Cryptography;
using BackupManager.Hub.Configuration;

namespace BackupManager.Hub.Services;

/// <summary>
/// The recovery code for a forgotten password: shown once, kept only as a hash, and replaced by
/// a new one on every reset, so each code works once.
/// </summary>
public static class AdminRecovery
{
    /// <summary>Secret holding a new code until the next login shows it (Login page).</summary>
    public const string PendingSecretId = "hub.admin.recovery.pending";

    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Dashes, spaces and case do not matter; without a stored code nothing passes.</summary>
    public static bool VerifyRecoveryCode(AdministrationSettings administration, string code)
        => AdminPassword.Matches(administration.RecoveryCodeHash, Normalize(code));

    /// <summary>A new login and password; the used code is dropped (WithRecoveryCode sets the next).</summary>
    public static AdministrationSettings Reset(AdministrationSettings administration, string login, string password)
        => AdminPassword.WithPassword(administration, password) with
        {
            Login = string.IsNullOrWhiteSpace(login) ? administration.Login : login.Trim(),
            RecoveryCodeHash = null
        };

    /// <summary><paramref name="length"/> characters (20: 100 bits) from 32 unambiguous ones in groups of four: ABCD-EFGH-….</summary>
    public static string NewCode(int length = 20)
        => string.Join('-', RandomNumberGenerator.GetItems(Alphabet.AsSpan(), length).Chunk(4).Select(group => new string(group)));

    public static AdministrationSettings WithRecoveryCode(AdministrationSettings administration, string code)
        => administration with { RecoveryCodeHash = AdminPassword.Hash(Normalize(code)) };

    internal static string Normalize(string? code)
        => new((code ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
