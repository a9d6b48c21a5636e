using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>
/// One open connection to a storage. Paths are '/'-separated and absolute from the storage's root
/// (<see cref="StorageTarget.RemoteRootPath"/> is applied by the provider); see <see cref="Storage.RemotePath"/>.
/// </summary>
public interface IStorageProvider : IAsyncDisposable
{
    /// <summary>Files (not folders) directly in the folder; empty when the folder does not exist.</summary>
    Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string folder, CancellationToken cancellationToken);

    /// <summary>Full paths of the folders directly in the folder.</summary>
    Task<IEnumerable<string>> ListDirectoriesAsync(string folder, CancellationToken cancellationToken);

    Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken);

    /// <summary>Creates the folder and any missing parents.</summary>
    Task EnsureDirectoryAsync(string path, CancellationToken cancellationToken);

    /// <summary>The file's entry, or null when there is no such file.</summary>
    Task<RemoteFileInfo?> GetFileInfoAsync(string path, CancellationToken cancellationToken);

    /// <summary>Writes <paramref name="length"/> bytes of the stream to the path, replacing a file there; progress gets bytes sent so far.</summary>
    Task UploadAsync(Stream source, string remotePath, long length, IProgress<long>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Copies the file into the stream; progress gets bytes received so far.</summary>
    Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Deletes the file; a missing file is not an error.</summary>
    Task DeleteFileAsync(string path, CancellationToken cancellationToken);

    /// <summary>Moves a file within the storage.</summary>
    Task RenameAsync(string from, string to, CancellationToken cancellationToken);

    /// <summary>Connects, logs in and tries the folder step by step; never throws for a failed step.</summary>
    Task<ConnectionTestResult> TestConnectionAsync(string folder, CancellationToken cancellationToken);
}
