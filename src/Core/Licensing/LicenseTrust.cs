namespace BackupManager.Core.Licensing;

/// <summary>Public keys a licence key or a password reset key must be signed with.</summary>
public sealed class LicenseTrust
{
    /// <summary>
    /// Stands for the maker's keys, which this code does not have: it holds no key, so every key
    /// is refused with its reason.
    /// </summary>
    public static LicenseTrust DralaRex { get; } = new([]);

    private LicenseTrust(IReadOnlyList<string> keys) => Keys = keys;

    /// <summary>ECDSA P-256 keys as base64 SubjectPublicKeyInfo.</summary>
    public IReadOnlyList<string> Keys { get; }
}
