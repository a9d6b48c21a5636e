namespace BackupManager.Core.Model;

/// <summary>One source folder of a job and its root folder inside the archive ("source_1", …).</summary>
public sealed record BackupSource
{
    public string Path { get; init; } = string.Empty;
    public string ArchiveRoot { get; init; } = string.Empty;
}
