using System.Security.Cryptography;
using System.Text;
using BackupManager.Core.Naming;

namespace BackupManager.Core.Model;

/// <summary>A machine's request for a passport (<c>*.request.json</c>), signed with the key it carries.</summary>
public sealed record ClientIdentityRequest
{
    public string? ClientName { get; init; }
    public string MachineName { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public string? AppVersion { get; init; }
    public string? Signature { get; init; }
}

/// <summary>The machine passport (<c>name.tag.identity.json</c>) signed by the Hub CA.</summary>
public sealed record ClientIdentity
{
    /// <summary>Number of hex characters in a key tag.</summary>
    private const int KeyTagLength = 8;

    public string? ClientName { get; init; }
    public string MachineName { get; init; } = string.Empty;
    public string PublicKey { get; init; } = string.Empty;
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    /// <summary>CA signature over the passport.</summary>
    public string? Signature { get; init; }

    /// <summary>File name of this passport, e.g. "office-pc.3fa2b9c1.identity.json".</summary>
    public string BuildFileName() => FileNameFor(MachineName, PublicKey, ".identity.json");

    /// <summary>Short stable tag of a public key: the first lower-case hex characters of the SHA-256 of its text.</summary>
    public static string KeyTag(string publicKey) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(publicKey.Trim())))[..KeyTagLength];

    /// <summary>"&lt;sanitised machine&gt;.&lt;tag&gt;&lt;suffix&gt;", e.g. (".identity.json") → "office-pc.3fa2b9c1.identity.json".</summary>
    public static string FileNameFor(string machineName, string publicKey, string suffix) =>
        ArchiveNaming.SanitizeJobName(machineName) + "." + KeyTag(publicKey) + suffix;
}
