namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// What <see cref="StorageCertificateProbe"/> saw: a TLS certificate (SHA-256 hex thumbprint), or an
/// SSH host key ("SHA256:…" fingerprint; the subject names the server and key, no dates).
/// </summary>
public sealed record StorageServerIdentity
{
    public string Thumbprint { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Issuer { get; init; } = string.Empty;
    public DateTimeOffset ValidFromUtc { get; init; }
    public DateTimeOffset ValidToUtc { get; init; }
    public bool SelfSigned { get; init; }
}
