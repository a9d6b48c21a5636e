using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BackupManager.Application.Serialization;

namespace BackupManager.Core.Licensing;

/// <summary>
/// Licence key text: "LIC1.&lt;signer&gt;.&lt;payload&gt;.&lt;signature&gt;". The signer is the
/// first 8 hex characters of SHA-256 of a trusted key's SubjectPublicKeyInfo, the payload is the
/// <see cref="LicenseData"/> JSON in base64url, and the signature is ECDSA P-256 / SHA-256 (IEEE
/// P1363, base64url) over the ASCII text before the last dot. White space anywhere is ignored.
/// </summary>
public static class LicenseKeyCodec
{
    private const string Prefix = "LIC1.";

    public static LicenseKeyCheck Read(string? keyText, IReadOnlyList<string> keys)
    {
        if (Open(keyText, Prefix, keys, out var payload, out var signedBy) is { } problem)
        {
            return new LicenseKeyCheck(null, problem, signedBy);
        }
        try
        {
            var license = BackupJson.Deserialize<LicenseData>(Encoding.UTF8.GetString(payload));
            return license is { Number.Length: > 0 } && Enum.IsDefined(license.Kind)
                ? new LicenseKeyCheck(license, null, signedBy)
                : new LicenseKeyCheck(null, "в подписанном ключе нет номера лицензии или вида ключа", signedBy);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return new LicenseKeyCheck(null, "содержимое ключа не читается", signedBy);
        }
    }

    /// <summary>The key without white space (keys arrive wrapped over lines).</summary>
    public static string Compact(string keyText)
        => new string(keyText.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Checks a signed text of the form "&lt;prefix&gt;&lt;signer&gt;.&lt;payload&gt;.&lt;signature&gt;"
    /// against <paramref name="keys"/>; null when it verifies, otherwise the reason.
    /// </summary>
    internal static string? Open(string? text, string prefix, IReadOnlyList<string> keys, out byte[] payload, out string? signedBy)
    {
        payload = [];
        signedBy = null;
        var compact = Compact(text ?? string.Empty);
        if (compact.Length == 0)
        {
            return "ключ пуст";
        }
        var parts = compact.Split('.');
        if (!compact.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || parts.Length != 4)
        {
            return $"текст не похож на ключ: ключ начинается с «{prefix}» и состоит из четырёх частей через точку — возможно, он скопирован не полностью";
        }
        byte[] signature;
        try
        {
            payload = Base64Url.DecodeFromChars(parts[2]);
            signature = Base64Url.DecodeFromChars(parts[3]);
        }
        catch (FormatException)
        {
            return "ключ повреждён: в нём есть лишние знаки";
        }
        var signer = parts[1].ToLowerInvariant();
        var key = keys.FirstOrDefault(k => string.Equals(KeyId(k), signer, StringComparison.Ordinal));
        if (key is null)
        {
            return $"ключ подписан ключом «{signer}», которого нет среди ключей DralaRex в этой программе";
        }
        signedBy = signer;
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
        var signed = Encoding.ASCII.GetBytes(compact[..compact.LastIndexOf('.')]);
        return ecdsa.VerifyData(signed, signature, HashAlgorithmName.SHA256)
            ? null
            : "подпись ключа не сходится: ключ изменён или повреждён";
    }

    private static string KeyId(string publicKey)
        => Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(publicKey)))[..8];
}

/// <summary>The result of reading a key: the licence, or the reason it is refused; <see cref="SignedBy"/> names the signer.</summary>
public sealed record LicenseKeyCheck(LicenseData? License, string? Problem, string? SignedBy);
