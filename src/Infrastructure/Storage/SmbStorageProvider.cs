using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;
using SMBLibrary;
using SMBLibrary.Client;
using FileAttributes = SMBLibrary.FileAttributes;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// An SMB network share over SMBLibrary. The host is "\\server\share[\folder]" (or "server/share"),
/// and remote paths lie inside it; a bare server name takes the share from the first name of every
/// path, as the root folder then starts with it ("/share/backups").
/// </summary>
internal sealed class SmbStorageProvider : StorageProviderBase
{
    private const int Chunk = 65536;

    private readonly INetworkShareConnector _connector;
    private readonly string _password;
    private readonly string _unc;
    private readonly bool _shareInPath;
    private SmbShareSession? _session;

    public SmbStorageProvider(StorageTarget target, string password, INetworkShareConnector connector, ILogger logger)
        : base(target, logger)
    {
        _connector = connector;
        _password = password;
        var host = target.Host.Split('\\', '/').Where(part => part.Length > 0).ToArray();
        _shareInPath = host.Length == 1;
        _unc = "\\\\" + string.Join('\\', _shareInPath
            ? [.. host, .. RemotePath.Normalize(target.RemoteRootPath).Split('/', StringSplitOptions.RemoveEmptyEntries).Take(1)]
            : host);
    }

    private ISMBFileStore Store => _session!.Store;

    protected override string Where => "SMB " + _unc;

    protected override async Task ConnectAsync(CancellationToken cancellationToken)
    {
        var opened = await _connector.ConnectAsync(_unc,
            string.IsNullOrWhiteSpace(Target.Username) ? null : Target.Username, _password, cancellationToken);
        _session = opened as SmbShareSession ?? throw new NotSupportedException(
            $"{_connector.GetType().Name} не открывает сетевые папки через SMBLibrary");
    }

    public override async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        return (List(folder) ?? []).Where(entry => (entry.FileAttributes & FileAttributes.Directory) == 0)
            .Select(entry => new RemoteFileInfo
            {
                Name = entry.FileName,
                FullPath = RemotePath.Combine(folder, entry.FileName),
                SizeBytes = entry.EndOfFile,
                ModifiedUtc = new DateTimeOffset(entry.LastWriteTime.ToUniversalTime()),
            }).ToList();
    }

    public override async Task<IEnumerable<string>> ListDirectoriesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        return (List(folder) ?? throw new DirectoryNotFoundException($"папки «{folder}» в сетевой папке нет"))
            .Where(entry => (entry.FileAttributes & FileAttributes.Directory) != 0)
            .Select(entry => RemotePath.Combine(folder, entry.FileName)).ToList();
    }

    public override async Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        var status = Open(Local(path), AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, out var handle);
        if (status == NTStatus.STATUS_SUCCESS)
        {
            Store.CloseFile(handle);
        }
        return status == NTStatus.STATUS_SUCCESS;
    }

    public override async Task EnsureDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        foreach (var current in FoldersDownTo(path))
        {
            if (Local(current).Length == 0)
            {
                continue;
            }
            Check(Open(Local(current), AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN_IF, CreateOptions.FILE_DIRECTORY_FILE, out var handle), current);
            Store.CloseFile(handle);
        }
    }

    public override async Task UploadAsync(Stream source, string remotePath, long length, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await EnsureDirectoryAsync(RemotePath.GetParent(remotePath), cancellationToken);
        Check(Open(Local(remotePath), AccessMask.GENERIC_WRITE | AccessMask.SYNCHRONIZE, CreateDisposition.FILE_OVERWRITE_IF,
            CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, out var handle), remotePath);
        try
        {
            var buffer = new byte[(int)Math.Min(Chunk, Store.MaxWriteSize)];
            long offset = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                Check(Store.WriteFile(out _, handle, offset, buffer[..read]), remotePath);
                offset += read;
                progress?.Report(offset);
            }
        }
        finally
        {
            Store.CloseFile(handle);
        }
    }

    public override async Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await ReadyAsync(cancellationToken);
        Check(Open(Local(remotePath), AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE, CreateDisposition.FILE_OPEN,
            CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT, out var handle), remotePath);
        try
        {
            long offset = 0;
            while (true)
            {
                var status = Store.ReadFile(out var data, handle, offset, (int)Math.Min(Chunk, Store.MaxReadSize));
                if (status == NTStatus.STATUS_END_OF_FILE || status == NTStatus.STATUS_SUCCESS && data.Length == 0)
                {
                    break;
                }
                Check(status, remotePath);
                await destination.WriteAsync(data, cancellationToken);
                offset += data.Length;
                progress?.Report(offset);
            }
        }
        finally
        {
            Store.CloseFile(handle);
        }
    }

    public override async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        var status = Open(Local(path), AccessMask.DELETE, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE, out var handle);
        if (status is NTStatus.STATUS_OBJECT_NAME_NOT_FOUND or NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
        {
            return;
        }
        Check(status, path);
        try
        {
            Check(Store.SetFileInformation(handle, new FileDispositionInformation { DeletePending = true }), path);
        }
        finally
        {
            Store.CloseFile(handle);
        }
    }

    public override async Task RenameAsync(string from, string to, CancellationToken cancellationToken)
    {
        await EnsureDirectoryAsync(RemotePath.GetParent(to), cancellationToken);
        Check(Open(Local(from), AccessMask.DELETE | AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN,
            CreateOptions.FILE_NON_DIRECTORY_FILE, out var handle), from);
        try
        {
            Check(Store.SetFileInformation(handle, new FileRenameInformationType2 { FileName = Local(to), ReplaceIfExists = true }), to);
        }
        finally
        {
            Store.CloseFile(handle);
        }
    }

    public override async ValueTask DisposeAsync()
    {
        if (_session is not null)
        {
            await _session.DisposeAsync();
        }
    }

    /// <summary>The path inside the share, backslash-separated, "" for the share itself.</summary>
    private string Local(string path)
    {
        var parts = RemotePath.Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        return string.Join('\\', new[] { _session?.Folder ?? string.Empty }.Concat(_shareInPath ? parts.Skip(1) : parts)
            .Where(part => part.Length > 0));
    }

    private NTStatus Open(string path, AccessMask access, CreateDisposition disposition, CreateOptions options, out object handle)
        => Store.CreateFile(out handle, out _, path, access, FileAttributes.Normal,
            ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, disposition, options, null);

    /// <summary>Entries of a folder without "." and ".."; null when the folder does not exist.</summary>
    private List<FileDirectoryInformation>? List(string folder)
    {
        var status = Open(Local(folder), AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN, CreateOptions.FILE_DIRECTORY_FILE, out var handle);
        if (status is NTStatus.STATUS_OBJECT_NAME_NOT_FOUND or NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
        {
            return null;
        }
        Check(status, folder);
        try
        {
            status = Store.QueryDirectory(out var entries, handle, "*", FileInformationClass.FileDirectoryInformation);
            if (status != NTStatus.STATUS_NO_MORE_FILES)
            {
                Check(status, folder);
            }
            return entries.OfType<FileDirectoryInformation>().Where(entry => entry.FileName is not ("." or "..")).ToList();
        }
        finally
        {
            Store.CloseFile(handle);
        }
    }

    private static void Check(NTStatus status, string path)
    {
        if (status != NTStatus.STATUS_SUCCESS)
        {
            throw status is NTStatus.STATUS_ACCESS_DENIED
                ? new UnauthorizedAccessException($"«{path}»: сервер SMB запретил доступ")
                : new IOException($"«{path}»: сервер SMB ответил {status}");
        }
    }
}
