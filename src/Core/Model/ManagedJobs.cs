namespace BackupManager.Core.Model;

/// <summary>Content of the per-machine <c>*.jobs.json</c> file the Hub publishes (signed as a whole).</summary>
public sealed record ManagedJobsPayload
{
    public string MachineName { get; init; } = string.Empty;
    /// <summary><see cref="ClientIdentity.KeyTag"/> of the machine key the file is meant for.</summary>
    public string MachineKeyTag { get; init; } = string.Empty;
    /// <summary>Grows with every publication; the machine applies only a newer serial.</summary>
    public long Serial { get; init; }
    public DateTimeOffset IssuedAtUtc { get; init; }
    public IReadOnlyList<BackupJob> Jobs { get; init; } = Array.Empty<BackupJob>();
    public IReadOnlyList<ManagedSecret> Secrets { get; init; } = Array.Empty<ManagedSecret>();
}

/// <summary>A job password sealed to the machine's public key.</summary>
public sealed record ManagedSecret
{
    public string SecretId { get; init; } = string.Empty;
    public string Sealed { get; init; } = string.Empty;
}

/// <summary>What a machine reports about applying the Hub's jobs (payload of <c>*.jobs-state.json</c>).</summary>
public sealed record MachineJobsState
{
    /// <summary>"applied", "error", "disabled" or "idle".</summary>
    public string Status { get; init; } = string.Empty;
    public long AppliedSerial { get; init; }
    public long? FailedSerial { get; init; }
    public string? MachineKeyTag { get; init; }
    public string? Message { get; init; }
    public DateTimeOffset ReportedAtUtc { get; init; }
}

/// <summary>Signed envelope of <c>*.jobs-state.json</c>: the state's JSON and the machine-key signature of it.</summary>
public sealed record MachineJobsStateFile
{
    public string Payload { get; init; } = string.Empty;
    public string? Signature { get; init; }
}
