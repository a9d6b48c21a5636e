using System.Security.Cryptography;
using System.Text;

namespace BackupManager.Core.Licensing;

/// <summary>
/// The center code: SHA-256 over "center/1", the CA public key and the readable hardware numbers
/// (sorted by name, normalised), shown as 16 base-32 characters in four groups.
/// </summary>
public static class HardwareCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Values that firmware writes where it has no serial number.</summary>
    private static readonly string[] Placeholders =
        ["TOBEFILLEDBYO.E.M.", "DEFAULTSTRING", "NONE", "NOTSPECIFIED", "NOTAPPLICABLE", "SYSTEMSERIALNUMBER", "N/A"];

    public static DeviceIdentity ForCenter(HardwareFacts facts, string authorityDigest)
    {
        var real = facts.Items
            .Select(f => (f.Name, Value: Normalize(f.Value)))
            .Where(f => IsReal(f.Value))
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .ToList();
        var text = new StringBuilder("center/1\n").Append(authorityDigest.Trim()).Append('\n');
        foreach (var (name, value) in real)
            text.Append(name).Append('=').Append(value).Append('\n');
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()));
        return new DeviceIdentity(Format(hash), real.Count > 0 ? HardwareCodeKind.Hardware : HardwareCodeKind.AuthorityOnly,
            Convert.ToHexString(hash), real.Count);
    }

    public static string Describe(HardwareCodeKind kind) => kind switch
    {
        HardwareCodeKind.Hardware => "по номерам железа и ключу центра",
        _ => "только по ключу центра: номера железа не прочитаны",
    };

    /// <summary>Upper-case, without white space; empty for null.</summary>
    public static string Normalize(string? value)
        => new string((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray()).ToUpperInvariant();

    private static bool IsReal(string value)
        => value.Length > 0 && value.Distinct().Count() > 1 && !Placeholders.Contains(value, StringComparer.Ordinal);

    /// <summary>The first 80 bits as "XXXX-XXXX-XXXX-XXXX".</summary>
    internal static string Format(byte[] hash)
    {
        var code = new StringBuilder();
        for (var i = 0; i < 16; i++)
        {
            var bit = i * 5;
            var chunk = ((hash[bit / 8] << 8) | hash[bit / 8 + 1]) >> (11 - bit % 8) & 31;
            if (i > 0 && i % 4 == 0)
            {
                code.Append('-');
            }
            code.Append(Alphabet[chunk]);
        }
        return code.ToString();
    }
}
