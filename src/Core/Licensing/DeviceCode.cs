using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BackupManager.Core.Licensing;

/// <summary>Comparison of center codes, and the earlier code taken from the CA certificate alone.</summary>
public static class DeviceCode
{
    /// <summary>Equal ignoring case, spaces and dashes; a missing code matches nothing.</summary>
    public static bool AreSame(string? a, string? b)
        => Plain(a) is { Length: > 0 } left && string.Equals(left, Plain(b), StringComparison.Ordinal);

    /// <summary>The code of the CA certificate: SHA-256 of the certificate, formatted as a center code.</summary>
    public static string? ForAuthority(X509Certificate2 authority) => HardwareCode.Format(SHA256.HashData(authority.RawData));

    private static string Plain(string? code) => HardwareCode.Normalize(code).Replace("-", string.Empty);
}
