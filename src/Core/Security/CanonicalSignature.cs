using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Application.Serialization;

namespace BackupManager.Core.Security;

/// <summary>
/// The one signature scheme of the files exchanged with machines. Keys are RSA: the Hub CA signs with
/// its certificate's private key, and a machine key is written as base64 SubjectPublicKeyInfo (as in
/// <c>ClientIdentityRequest.PublicKey</c>). A signature is base64 RSA PKCS#1 v1.5 over SHA-256 of
/// the UTF-8 canonical form: the record in <see cref="BackupJson"/> with its signature fields cleared.
/// </summary>
internal static class CanonicalSignature
{
    public static byte[] Canonical<T>(T record) => Encoding.UTF8.GetBytes(BackupJson.Serialize(record));

    public static string Sign(byte[] data, X509Certificate2 authority)
    {
        using var key = authority.GetRSAPrivateKey()
            ?? throw new CryptographicException("Сертификат центра без закрытого ключа RSA: подписать нечем.");
        return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>False for a missing or unreadable signature or key.</summary>
    public static bool Verify(byte[] data, string? signature, string? publicKey)
    {
        if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(publicKey))
        {
            return false;
        }
        try
        {
            using var key = ImportKey(publicKey);
            return key.VerifyData(data, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>An RSA public key from base64 SubjectPublicKeyInfo.</summary>
    public static RSA ImportKey(string publicKey)
    {
        var key = RSA.Create();
        try { key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey.Trim()), out _); }
        catch { key.Dispose(); throw; }
        return key;
    }
}
