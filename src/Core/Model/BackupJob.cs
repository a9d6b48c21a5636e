namespace BackupManager.Core.Model;

/// <summary>A backup job of the client program; the Hub edits and publishes it as a managed job.</summary>
public sealed record BackupJob
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? ClientName { get; init; }
    public bool Enabled { get; init; } = true;
    public IReadOnlyList<BackupSource> Sources { get; init; } = Array.Empty<BackupSource>();
    public StorageTarget Storage { get; init; } = new();
    public IReadOnlyList<StorageTarget> AdditionalStorages { get; init; } = Array.Empty<StorageTarget>();
    public ScheduleDefinition Schedule { get; init; } = new();
    public RetentionPolicy Retention { get; init; } = new();
    public ArchiveCompressionLevel Compression { get; init; } = ArchiveCompressionLevel.Normal;
    public ShadowCopyMode ShadowCopy { get; init; } = ShadowCopyMode.Auto;
    public string? ArchivePasswordSecretId { get; init; }
    /// <summary>True for jobs the Hub publishes to the machine.</summary>
    public bool ManagedByHub { get; init; }
    public DatabaseSource? Database { get; init; }
    public OneCSource? OneC { get; init; }
}

/// <summary>How many copies of a job the storage keeps.</summary>
public sealed record RetentionPolicy
{
    public int KeepLastCount { get; init; } = 10;
}

/// <summary>A database dumped before the copy; its password is referenced by secret id.</summary>
public sealed record DatabaseSource
{
    public string? PasswordSecretId { get; init; }
}

/// <summary>1C infobases unloaded before the copy.</summary>
public sealed record OneCSource
{
    public IReadOnlyList<OneCBase> Bases { get; init; } = Array.Empty<OneCBase>();
}

/// <summary>One 1C infobase; its user's password is referenced by secret id.</summary>
public sealed record OneCBase
{
    public string? PasswordSecretId { get; init; }
}

/// <summary>Compression level of the job archive.</summary>
public enum ArchiveCompressionLevel
{
    Normal = 0,
}

/// <summary>Use of a VSS shadow copy while reading the sources.</summary>
public enum ShadowCopyMode
{
    /// <summary>A shadow copy is taken where the system allows it.</summary>
    Auto = 0,
}
