using System.Text.Json.Serialization;

namespace BackupManager.Hub.Security;

/// <summary>An issued pass (client certificate of the secure port), as kept in passes.json.</summary>
public sealed record PassRecord
{
    /// <summary>How long before the end a pass is shown as running out.</summary>
    private static readonly TimeSpan NearExpiryTime = TimeSpan.FromDays(30);

    public string Name { get; init; } = string.Empty;
    public string? Note { get; init; }
    public string Thumbprint { get; init; } = string.Empty;
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public DateTimeOffset? RevokedAtUtc { get; init; }

    /// <summary>Last connection with this pass and its address; empty until one is recorded.</summary>
    public DateTimeOffset? LastSeen { get; init; }
    public string? LastAddress { get; init; }

    /// <summary>The Access view's name for <see cref="ExpiresAtUtc"/>.</summary>
    [JsonIgnore] public DateTimeOffset NotAfter => ExpiresAtUtc;

    /// <summary>A pass in force that ends within 30 days.</summary>
    [JsonIgnore] public bool NearExpiry => RevokedAtUtc is null && ExpiresAtUtc - DateTimeOffset.UtcNow < NearExpiryTime;
}

/// <summary>The list of issued passes: a pass missing here is refused.</summary>
public sealed record PassList
{
    public IReadOnlyList<PassRecord> Items { get; init; } = [];
}

/// <summary>A pass just issued: its record, the .p12 file, the file's password and the file name.</summary>
public sealed record IssuedPass(PassRecord Record, byte[] Content, string Password, string FileName);
