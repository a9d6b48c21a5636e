using System.Text;
using System.Text.Json;
using BackupManager.Application.Serialization;

namespace BackupManager.Core.Licensing;

/// <summary>
/// A one-time key from the maker that resets the center's administrator password:
/// "RP1.&lt;signer&gt;.&lt;payload&gt;.&lt;signature&gt;", signed as a licence key
/// (<see cref="LicenseKeyCodec"/>) by a <see cref="LicenseTrust"/> key, for one center code and until a date.
/// </summary>
public sealed record PasswordResetKey
{
    private const string Prefix = "RP1.";

    /// <summary>Unique number of the key: a used one is remembered and not taken again.</summary>
    public string Nonce { get; init; } = string.Empty;
    public string CenterCode { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>Null when the key is good for one of <paramref name="centerCodes"/> at <paramref name="now"/>; otherwise the reason.</summary>
    public static string? Check(string text, IReadOnlyList<string> centerCodes, DateTimeOffset now,
        IReadOnlyList<string> keys, out PasswordResetKey? key)
    {
        key = null;
        if (LicenseKeyCodec.Open(text, Prefix, keys, out var payload, out _) is { } problem)
        {
            return problem;
        }
        PasswordResetKey? value;
        try { value = BackupJson.Deserialize<PasswordResetKey>(Encoding.UTF8.GetString(payload)); }
        catch (Exception exception) when (exception is JsonException or NotSupportedException) { value = null; }
        if (value is null || value.Nonce.Length == 0)
        {
            return "содержимое ключа сброса не читается";
        }
        if (!centerCodes.Any(code => DeviceCode.AreSame(value.CenterCode, code)))
        {
            return $"ключ сброса выдан для центра с кодом {value.CenterCode}, а код этого центра {string.Join(", ", centerCodes)}";
        }
        if (value.ExpiresAtUtc <= now)
        {
            return "срок ключа сброса кончился — попросите в DralaRex новый";
        }
        key = value;
        return null;
    }
}
