/*
 * Wraps one SSH.NET SFTP client per storage target and refuses any server whose host key does not
 * match the pinned fingerprint. Every operation first awaits the base class's ReadyAsync and
 * passes paths through RemotePath.Normalize. A missing path becomes an empty list, a null or a
 * no-op where the callers expect absence. Uploads create the parent folders first, and renames
 * clear the target first. SSH.NET exceptions are turned into error categories with messages for
 * the administrator.
 */
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// SFTP over SSH.NET. The server's host key must match the pinned "SHA256:…" fingerprint; without a
/// pin nothing is connected (the administrator pins it with «Доверять серверу»).
/// </summary>
internal sealed class SftpStorageProvider : StorageProviderBase
{
    private readonly SftpClient _client;

    public SftpStorageProvider(StorageTarget target, string password, ILogger logger) : base(target, logger)
    {
        _client = new SftpClient(target.Host, target.Port, target.Username, password);
        // Limits how long the connect and handshake may take to 15 seconds.
        _client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(15);
        _client.HostKeyReceived += (_, e) =>
        {
            // SSH.NET gives the base64 hash without its prefix; adding "SHA256:" makes it
            // comparable with the pin as the administrator stores it.
            var actual = "SHA256:" + e.FingerPrintSHA256;
            // There are three outcomes. With no pin the server is never trusted, and the message
            // shows the presented key so it can be pinned. An exact match after trimming only the
            // pin gives null. Anything else is a mismatch, and the comparison is ordinal, so
            // base64 case matters.
            IdentityProblem = string.IsNullOrWhiteSpace(Target.SshHostKeyFingerprint)
                ? $"ключ SSH сервера ещё не запомнен (сервер предъявил {actual}): нажмите «Доверять серверу»"
                : string.Equals(Target.SshHostKeyFingerprint.Trim(), actual, StringComparison.Ordinal)
                    ? null
                    : $"ключ SSH сервера {actual} не тот, что запомнен ({Target.SshHostKeyFingerprint}): сервер переустановили или подменили";
            // CanTrust false makes SSH.NET abort the connection, so nothing is read or written on
            // an unpinned or changed server.
            e.CanTrust = IdentityProblem is null;
            if (IdentityProblem is not null)
            {
                Logger.LogWarning("Ключ SSH хранилища {Host} не принят: {Problem}", Target.Host, IdentityProblem);
            }
        };
    }

    protected override Task ConnectAsync(CancellationToken cancellationToken) => _client.ConnectAsync(cancellationToken);

    public override async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        var files = new List<RemoteFileInfo>();
        try
        {
            await foreach (var entry in _client.ListDirectoryAsync(RemotePath.Normalize(folder), cancellationToken))
            {
                // Only regular files are kept, so folders, links and other entry types are left
                // out.
                if (entry.IsRegularFile)
                {
                    files.Add(Describe(folder, entry.Name, entry.Attributes));
                }
            }
        }
        catch (SftpPathNotFoundException)
        {
            // A folder that does not exist lists as empty rather than failing.
            return [];
        }
        return files;
    }

    public override async Task<IEnumerable<string>> ListDirectoriesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        var directories = new List<string>();
        await foreach (var entry in _client.ListDirectoryAsync(RemotePath.Normalize(folder), cancellationToken))
        {
            // SFTP listings include the "." and ".." entries, which would otherwise show up as
            // subfolders of the folder itself.
            if (entry.IsDirectory && entry.Name is not ("." or ".."))
            {
                directories.Add(RemotePath.Combine(folder, entry.Name));
            }
        }
        return directories;
    }

    public override async Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // The pattern is false both for a missing path (null) and for a path that is a file.
        return await AttributesAsync(path, cancellationToken) is { IsDirectory: true };
    }

    public override async Task EnsureDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // Walks the folders from FoldersDownTo in the order given, creating only those whose
        // attributes are missing.
        foreach (var current in FoldersDownTo(path))
        {
            if (await AttributesAsync(current, cancellationToken) is null)
            {
                await _client.CreateDirectoryAsync(current, cancellationToken);
            }
        }
    }

    public override async Task<RemoteFileInfo?> GetFileInfoAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // A path that names a folder gives null, just like a missing one.
        return await AttributesAsync(path, cancellationToken) is { IsRegularFile: true } attributes
            ? Describe(RemotePath.GetParent(path), RemotePath.GetFileName(path), attributes)
            : null;
    }

    public override async Task UploadAsync(Stream source, string remotePath, long length, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        // Also readies the connection through EnsureDirectoryAsync. The true argument overwrites
        // an existing file at the path.
        await EnsureDirectoryAsync(RemotePath.GetParent(remotePath), cancellationToken);
        await _client.UploadFileAsync(source, RemotePath.Normalize(remotePath), true,
            progress is null ? null : new BytesProgress<UploadFileProgressReport>(progress, p => (long)p.TotalBytesUploaded), cancellationToken);
    }

    public override async Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await ReadyAsync(cancellationToken);
        // The progress adapter turns SSH.NET's report into a plain byte count.
        await _client.DownloadFileAsync(RemotePath.Normalize(remotePath), destination,
            progress is null ? null : new BytesProgress<DownloadFileProgressReport>(progress, p => (long)p.TotalBytesDownloaded), cancellationToken);
    }

    public override async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        try
        {
            // Deleting a file that is already gone succeeds silently, which lets RenameAsync clear
            // a target that may not exist.
            await _client.DeleteFileAsync(RemotePath.Normalize(path), cancellationToken);
        }
        catch (SftpPathNotFoundException)
        {
        }
    }

    public override async Task RenameAsync(string from, string to, CancellationToken cancellationToken)
    {
        // SFTP's plain rename refuses an existing target, so the target goes first.
        await DeleteFileAsync(to, cancellationToken);
        await _client.RenameFileAsync(RemotePath.Normalize(from), RemotePath.Normalize(to), cancellationToken);
    }

    /// <summary>
    /// Returns null for other exceptions, leaving them without a protocol-specific explanation.
    /// </summary>
    protected override (ErrorCategory, string)? ExplainProtocol(Exception ex) => ex switch
    {
        SshAuthenticationException => (ErrorCategory.Auth, "сервер не принял имя пользователя или пароль"),
        SftpPermissionDeniedException => (ErrorCategory.Auth, "сервер запретил это действие: " + ex.Message),
        SftpPathNotFoundException => (ErrorCategory.Validation, "папки или файла нет: " + ex.Message),
        SshOperationTimeoutException => (ErrorCategory.Timeout, $"сервер {Target.Host}:{Target.Port} не ответил вовремя"),
        _ => null,
    };

    public override ValueTask DisposeAsync()
    {
        // Disconnects only an open session; the client is disposed either way.
        if (_client.IsConnected)
        {
            _client.Disconnect();
        }
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task<SftpFileAttributes?> AttributesAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            // SftpPathNotFoundException maps to null so that callers can test for existence
            // without catching it.
            return await _client.GetAttributesAsync(RemotePath.Normalize(path), cancellationToken);
        }
        catch (SftpPathNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// LastWriteTimeUtc is marked as UTC so that the DateTimeOffset gets a zero offset instead of
    /// the machine's local one.
    /// </summary>
    private static RemoteFileInfo Describe(string folder, string name, SftpFileAttributes attributes) => new()
    {
        Name = name,
        FullPath = RemotePath.Combine(folder, name),
        SizeBytes = attributes.Size,
        ModifiedUtc = new DateTimeOffset(DateTime.SpecifyKind(attributes.LastWriteTimeUtc, DateTimeKind.Utc)),
    };
}
