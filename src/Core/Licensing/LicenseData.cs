namespace BackupManager.Core.Licensing;

/// <summary>The content of a licence key (its signed JSON).</summary>
public sealed record LicenseData
{
    public string Number { get; init; } = string.Empty;
    /// <summary>Issue of the licence: a renewed key of the same number has a higher one.</summary>
    public long Revision { get; init; }
    public string Company { get; init; } = string.Empty;
    public LicenseKind Kind { get; init; }
    public string? CenterCode { get; init; }
    /// <summary>Null: never ends.</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    /// <summary>Null: updates without limit.</summary>
    public DateTimeOffset? UpdatesUntilUtc { get; init; }
    public LicenseModules Modules { get; init; }
    public bool Trial { get; init; }
    public bool EarlyAccess { get; init; }

    /// <summary>"Number (выпуск N)".</summary>
    public string DisplayNumber => $"{Number} (выпуск {Revision})";
}
