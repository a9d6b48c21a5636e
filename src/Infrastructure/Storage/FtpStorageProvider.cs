/*
 * Adapts FluentFTP's AsyncFtpClient to StorageProviderBase for one target, using plain FTP or FTPS
 * with explicit TLS. The constructor fixes every connection setting, including the certificate
 * check for TLS. Each public operation awaits the base class's ReadyAsync before using the client.
 * A failed status or false result from upload, download or rename becomes an IOException.
 * ExplainProtocol maps library exceptions to error categories and messages, and DisposeAsync
 * disconnects a connected client before disposing it.
 */
using System.Security.Authentication;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using FluentFTP;
using FluentFTP.Exceptions;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>FTP, and FTPS with explicit TLS (AUTH TLS) and the certificate pin of the target.</summary>
internal sealed class FtpStorageProvider : StorageProviderBase
{
    private readonly AsyncFtpClient _client;

    public FtpStorageProvider(StorageTarget target, string password, ILogger logger) : base(target, logger)
    {
        // Only the FtpsExplicit kind turns TLS on; any other kind runs plain, with no certificate
        // check.
        var tls = target.Kind == StorageKind.FtpsExplicit;
        // Under TLS both the control and the data channel are encrypted, limited to TLS 1.2 and
        // 1.3. Listing times are taken as UTC, and each target chooses passive or active data
        // connections.
        _client = new AsyncFtpClient(target.Host, target.Username, password, target.Port, new FtpConfig
        {
            EncryptionMode = tls ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None,
            DataConnectionEncryption = tls,
            SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            DataConnectionType = target.UsePassiveMode ? FtpDataConnectionType.AutoPassive : FtpDataConnectionType.AutoActive,
            TimeConversion = FtpDate.UTC,
            ConnectTimeout = 15000,
        });
        if (tls)
        {
            // Each certificate the server presents is judged by the base class's
            // AcceptCertificate, using the certificate and its policy errors.
            _client.ValidateCertificate += (_, e) => e.Accept = AcceptCertificate(e.Certificate, e.PolicyErrors);
        }
    }

    protected override Task ConnectAsync(CancellationToken cancellationToken) => _client.Connect(cancellationToken);

    public override async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // A missing folder lists as empty instead of failing.
        if (!await _client.DirectoryExists(folder, cancellationToken))
        {
            return [];
        }
        // Only file entries are kept. FullPath is built from the folder as passed, not normalized.
        // A Modified of DateTime.MinValue means no time was read and gives null; any other value
        // is stamped as UTC without conversion, matching TimeConversion.
        return (await _client.GetListing(folder, cancellationToken))
            .Where(item => item.Type == FtpObjectType.File)
            .Select(item => new RemoteFileInfo
            {
                Name = item.Name,
                FullPath = RemotePath.Combine(folder, item.Name),
                SizeBytes = item.Size,
                ModifiedUtc = item.Modified == DateTime.MinValue ? null : new DateTimeOffset(DateTime.SpecifyKind(item.Modified, DateTimeKind.Utc)),
            }).ToList();
    }

    public override async Task<IEnumerable<string>> ListDirectoriesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // There is no existence check here, so a missing folder surfaces as a library error. The
        // "." and ".." entries are dropped.
        return (await _client.GetListing(folder, cancellationToken))
            .Where(item => item.Type == FtpObjectType.Directory && item.Name is not ("." or ".."))
            .Select(item => RemotePath.Combine(folder, item.Name)).ToList();
    }

    public override async Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        return await _client.DirectoryExists(RemotePath.Normalize(path), cancellationToken);
    }

    public override async Task EnsureDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // The true argument asks for the whole path to be created, parent folders included.
        await _client.CreateDirectory(RemotePath.Normalize(path), true, cancellationToken);
    }

    public override async Task UploadAsync(Stream source, string remotePath, long length, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await ReadyAsync(cancellationToken);
        // An existing remote file is overwritten, and the true argument creates the remote folder
        // when needed. Progress reports are reduced to transferred byte counts.
        var status = await _client.UploadStream(source, RemotePath.Normalize(remotePath), FtpRemoteExists.Overwrite, true,
            progress is null ? null : new BytesProgress<FtpProgress>(progress, p => p.TransferredBytes), cancellationToken);
        // Only the Failed status raises; any other status counts as done.
        if (status == FtpStatus.Failed)
        {
            throw new IOException($"сервер не принял файл «{remotePath}»");
        }
    }

    public override async Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await ReadyAsync(cancellationToken);
        // Offset 0 reads the file from its start; a false result becomes an IOException.
        if (!await _client.DownloadStream(destination, RemotePath.Normalize(remotePath), 0,
                progress is null ? null : new BytesProgress<FtpProgress>(progress, p => p.TransferredBytes), cancellationToken))
        {
            throw new IOException($"файл «{remotePath}» не прочитан с сервера");
        }
    }

    public override async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // A missing file makes the delete a no-op instead of an error.
        if (await _client.FileExists(RemotePath.Normalize(path), cancellationToken))
        {
            await _client.DeleteFile(RemotePath.Normalize(path), cancellationToken);
        }
    }

    public override async Task RenameAsync(string from, string to, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // Overwrite replaces an existing file at the new name; a false result becomes an
        // IOException.
        if (!await _client.MoveFile(RemotePath.Normalize(from), RemotePath.Normalize(to), FtpRemoteExists.Overwrite, cancellationToken))
        {
            throw new IOException($"файл «{from}» не переименован в «{to}»");
        }
    }

    /// <summary>
    /// Rejected credentials and a server without AUTH TLS both map to Auth; any other command reply
    /// maps to Network with the server's code. Anything unmatched returns null.
    /// </summary>
    protected override (ErrorCategory, string)? ExplainProtocol(Exception ex) => ex switch
    {
        FtpAuthenticationException => (ErrorCategory.Auth, "сервер не принял имя пользователя или пароль"),
        FtpSecurityNotAvailableException => (ErrorCategory.Auth, "сервер не поддерживает FTPS (AUTH TLS): выберите FTP или включите TLS на сервере"),
        FtpCommandException command => (ErrorCategory.Network, $"сервер ответил {command.CompletionCode}: {command.Message}"),
        _ => null,
    };

    public override async ValueTask DisposeAsync()
    {
        // Disconnect is tried only while connected. Its errors are logged at debug level and
        // swallowed, so the client is still disposed.
        if (_client.IsConnected)
        {
            try
            {
                await _client.Disconnect();
            }
            catch (Exception ex)
            {
                Logger.LogDebug(ex, "Отключение от FTP {Host} прошло с ошибкой", Target.Host);
            }
        }
        await _client.DisposeAsync();
    }
}
