/*
 * Keeps backups in a folder on this computer, mapping each slash-separated remote path to a
 * file-system path with Local. With a root, paths are joined under it. Without one, they are read
 * as absolute paths of this computer, in drive-letter or UNC form on Windows. Each operation
 * awaits ReadyAsync first; ConnectAsync only checks that the root exists, and DisposeAsync has
 * nothing to release.
 */
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// A folder on this computer: the Hub's direct inbox, a local disk or a mounted share. Remote paths
/// lie under <paramref name="root"/>; with an empty root they are the computer's own absolute paths
/// ("/D:/Backups" is D:\Backups on Windows).
/// </summary>
internal sealed class LocalStorageProvider(StorageTarget target, string root, ILogger logger)
    : StorageProviderBase(target, logger)
{
    /// <summary>
    /// Without a root, the target's own description is shown; with one, the folder path.
    /// </summary>
    protected override string Where => root.Length == 0 ? Target.Describe() : "папка " + root;

    /// <summary>
    /// An empty root always passes, as there is no single folder to check; otherwise an absent or
    /// unreachable root is a Network error.
    /// </summary>
    protected override Task ConnectAsync(CancellationToken cancellationToken) =>
        root.Length == 0 || Directory.Exists(root)
            ? Task.CompletedTask
            : throw new BackupManagerException(ErrorCategory.Network,
                $"папки «{root}» на компьютере центра нет или к ней нет доступа", "Directory not found: " + root);

    public override async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        var directory = new DirectoryInfo(Local(folder));
        // A missing folder gives an empty list. Only files directly in the folder are listed.
        return directory.Exists ? directory.EnumerateFiles().Select(file => Describe(folder, file)).ToList() : [];
    }

    public override async Task<IEnumerable<string>> ListDirectoriesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // There is no existence check, so a missing folder throws from the enumeration.
        return new DirectoryInfo(Local(folder)).EnumerateDirectories()
            .Select(directory => RemotePath.Combine(folder, directory.Name)).ToList();
    }

    public override async Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        return Directory.Exists(Local(path));
    }

    public override async Task EnsureDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        Directory.CreateDirectory(Local(path));
    }

    public override async Task<RemoteFileInfo?> GetFileInfoAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        var file = new FileInfo(Local(path));
        // The parent remote path goes to Describe, so FullPath is rebuilt as parent plus file
        // name.
        return file.Exists ? Describe(RemotePath.GetParent(path), file) : null;
    }

    public override async Task UploadAsync(Stream source, string remotePath, long length, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await ReadyAsync(cancellationToken);
        var path = Local(remotePath);
        // Parent folders are created first. FileMode.Create truncates an existing file, and
        // FileShare.None keeps others from opening it while it is written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
        await CopyAsync(source, target, progress, cancellationToken);
    }

    public override async Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await ReadyAsync(cancellationToken);
        // Throws when the file is missing; other readers may share it.
        await using var source = new FileStream(Local(remotePath), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        await CopyAsync(source, destination, progress, cancellationToken);
    }

    public override async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // A missing file makes the delete a no-op.
        if (File.Exists(Local(path)))
        {
            File.Delete(Local(path));
        }
    }

    public override async Task RenameAsync(string from, string to, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        var target = Local(to);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The target's folder is created, and an existing target file is replaced.
        File.Move(Local(from), target, overwrite: true);
    }

    public override ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>The path on disk of a remote path.</summary>
    private string Local(string path)
    {
        // Empty segments are dropped, so doubled or trailing slashes add nothing.
        var parts = RemotePath.Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (root.Length > 0)
        {
            // For example, root "/srv/inbox" and path "/host1/daily" give "/srv/inbox/host1/daily"
            // on Linux.
            return Path.Combine([root, .. parts]);
        }
        // Past this check the path is for Windows: a bare "/D:" maps to "D:\", and an empty path
        // maps to just the UNC prefix "\\".
        if (!OperatingSystem.IsWindows())
        {
            // On Unix the result is always absolute, for example "/mnt/share/x".
            return "/" + string.Join('/', parts);
        }
        // Windows: "/D:/a" is D:\a, any other absolute path is a UNC path "\\server\share\a".
        return parts.Length > 0 && parts[0].EndsWith(':')
            ? parts[0] + "\\" + string.Join('\\', parts[1..])
            : "\\\\" + string.Join('\\', parts);
    }

    /// <summary>
    /// The write time is given a zero offset as UTC. FullPath is built from the folder as passed.
    /// </summary>
    private static RemoteFileInfo Describe(string folder, FileInfo file) => new()
    {
        Name = file.Name,
        FullPath = RemotePath.Combine(folder, file.Name),
        SizeBytes = file.Length,
        ModifiedUtc = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero),
    };
}
