using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Opens the provider of a storage kind. Nothing is connected here: the first call of the provider
/// connects, so a wrong password shows up as a failed step of the connection test.
/// </summary>
public sealed class StorageProviderFactory : IStorageProviderFactory
{
    private readonly ISecretStore _secrets;
    private readonly INetworkShareConnector _shares;
    private readonly ILoggerFactory _loggers;

    public StorageProviderFactory(ISecretStore secrets, INetworkShareConnector shares, ILoggerFactory loggers)
    {
        _secrets = secrets;
        _shares = shares;
        _loggers = loggers;
    }

    public async Task<IStorageProvider> CreateAsync(StorageTarget target, CancellationToken cancellationToken)
    {
        // No saved password is an empty one: the server then refuses it in words.
        var password = string.IsNullOrEmpty(target.PasswordSecretId)
            ? string.Empty
            : await _secrets.GetAsync(target.PasswordSecretId, cancellationToken) ?? string.Empty;
        var logger = _loggers.CreateLogger("BackupManager.Infrastructure.Storage." + target.Kind);

        return target.Kind switch
        {
            // The inbox and a local folder: the folder is the host; a local folder without one
            // takes its root path as the computer's own path.
            StorageKind.HubDirect or StorageKind.LocalDirectory => new LocalStorageProvider(target, target.Host.Trim(), logger),
            // "Сетевая папка (SMB) или диск": a path of this computer is a plain folder.
            StorageKind.SmbNetworkShare when IsLocalFolder(target.Host) => new LocalStorageProvider(target, target.Host.Trim(), logger),
            StorageKind.SmbNetworkShare => new SmbStorageProvider(target, password, _shares, logger),
            StorageKind.Ftp or StorageKind.FtpsExplicit => new FtpStorageProvider(target, password, logger),
            StorageKind.Sftp => new SftpStorageProvider(target, password, logger),
            StorageKind.WebDav => new WebDavStorageProvider(target, password, logger),
            StorageKind.S3 => new S3StorageProvider(target, password, logger),
            _ => throw new NotSupportedException($"Вид хранилища {target.Kind} центр не знает."),
        };
    }

    /// <summary>"D:\Backups" or "/srv/backups", not "\\server\share".</summary>
    private static bool IsLocalFolder(string host) =>
        Path.IsPathRooted(host.Trim()) && !host.Trim().StartsWith(@"\\", StringComparison.Ordinal) && !host.Trim().StartsWith("//", StringComparison.Ordinal);
}
