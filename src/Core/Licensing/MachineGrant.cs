namespace BackupManager.Core.Licensing;

/// <summary>A machine's seat under the center's licence (<c>*.grant.json</c>), signed by the Hub CA.</summary>
public sealed record MachineGrant
{
    /// <summary>The center's licence key the grant is issued under.</summary>
    public string? LicenseKey { get; init; }
    /// <summary>The Hub CA certificate, base64 DER.</summary>
    public string Authority { get; init; } = string.Empty;
    public string MachineName { get; init; } = string.Empty;
    /// <summary>The machine key, base64 SubjectPublicKeyInfo.</summary>
    public string PublicKey { get; init; } = string.Empty;
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    /// <summary>Full center code (<see cref="DeviceIdentity.Digest"/>).</summary>
    public string? CenterHardware { get; init; }
    public string? Signature { get; init; }
}
