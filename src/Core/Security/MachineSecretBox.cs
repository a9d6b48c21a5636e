using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Core.Security;

/// <summary>
/// Seals a job password to a machine's RSA public key (base64 SubjectPublicKeyInfo). The sealed
/// text is base64 of: the random AES-256 key wrapped by RSA-OAEP-SHA256 (key size in bytes), a
/// 12-byte nonce, the 16-byte AES-GCM tag and the ciphertext. The context is the GCM associated
/// data, so a box opens only for the secret name and key it was sealed for.
/// </summary>
public static class MachineSecretBox
{
    private const int NonceSize = 12, TagSize = 16;

    public static string Seal(string secret, string publicKey, string context)
    {
        using var rsa = CanonicalSignature.ImportKey(publicKey);
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(secret);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, plain, cipher, tag, Encoding.UTF8.GetBytes(context));
        return Convert.ToBase64String([.. rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256), .. nonce, .. tag, .. cipher]);
    }

    /// <summary>"hubjob-secret|&lt;secret id&gt;|&lt;key tag&gt;".</summary>
    public static string Context(string secretId, string keyTag) => $"hubjob-secret|{secretId}|{keyTag.ToLowerInvariant()}";
}
