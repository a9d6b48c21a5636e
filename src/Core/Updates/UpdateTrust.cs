using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Core.Updates;

/// <summary>Public keys an update manifest must be signed with before it is installed.</summary>
public sealed class UpdateTrust
{
    /// <summary>
    /// Stands for the maker's keys, which this code does not have: it holds no key, so no manifest
    /// verifies and no update is installed.
    /// </summary>
    public static UpdateTrust DralaRex { get; } = new([]);

    /// <summary>ECDSA P-256 keys as base64 SubjectPublicKeyInfo.</summary>
    private readonly IReadOnlyList<string> _keys;

    private UpdateTrust(IReadOnlyList<string> keys) => _keys = keys;

    /// <summary>Whether <paramref name="signature"/> (base64, SHA-256) over <paramref name="payload"/> is made by one of the keys.</summary>
    public bool Verify(string payload, string? signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }
        byte[] data = Encoding.UTF8.GetBytes(payload), sign;
        try { sign = Convert.FromBase64String(signature.Trim()); }
        catch (FormatException) { return false; }
        foreach (var key in _keys)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            if (ecdsa.VerifyData(data, sign, HashAlgorithmName.SHA256))
            {
                return true;
            }
        }
        return false;
    }
}
