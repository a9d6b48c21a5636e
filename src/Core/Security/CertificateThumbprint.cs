using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BackupManager.Core.Security;

/// <summary>Certificate pinning by SHA-256 thumbprint: upper-case hex, 64 characters.</summary>
public static class CertificateThumbprint
{
    /// <summary>Hex digits without separators (spaces, ':' and '-' are dropped), upper-case; null when empty or not hex.</summary>
    public static string? Normalize(string? thumbprint)
    {
        var hex = new string((thumbprint ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c is not (':' or '-')).ToArray());
        return hex.Length > 0 && hex.Length % 2 == 0 && hex.All(char.IsAsciiHexDigit) ? hex.ToUpperInvariant() : null;
    }

    public static string Compute(X509Certificate certificate)
        => Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    /// <summary>Both thumbprints readable and equal after <see cref="Normalize"/>.</summary>
    public static bool Matches(string expected, string actual)
        => Normalize(expected) is { } left && string.Equals(left, Normalize(actual), StringComparison.Ordinal);

    /// <summary>"9E:F6:CB:69:…" — byte pairs joined by colons; text that is not a thumbprint is shown as is.</summary>
    public static string ForDisplay(string thumbprint)
        => Normalize(thumbprint) is { } hex ? string.Join(':', hex.Chunk(2).Select(pair => new string(pair))) : thumbprint;
}
