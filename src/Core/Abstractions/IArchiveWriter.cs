using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>Writes an archive of files.</summary>
public interface IArchiveWriter
{
    /// <summary>Writes the files, in the given order, into a new archive inside <paramref name="workDirectory"/>.</summary>
    Task<ArchiveCreationResult> WriteAsync(IAsyncEnumerable<ScannedFile> files, string workDirectory, CancellationToken cancellationToken);
}
