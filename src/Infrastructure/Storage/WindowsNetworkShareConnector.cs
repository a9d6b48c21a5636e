/*
 * Connects to an SMB share given as a UNC-style path and returns an SmbShareSession that holds the
 * client, the share's file store and the folder inside the share. The blocking SMBLibrary calls
 * run on a worker task in a fixed order: split the path, connect to the server, log the user in,
 * then tree-connect the share. Any failure after connecting disconnects the client before the
 * error is rethrown. Check turns NT status codes into categorized errors.
 */
using System.Net;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using SMBLibrary;
using SMBLibrary.Client;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// Opens an SMB share (\\host\share[\folder]) with SMBLibrary's SMB2 client on port 445, so that it
/// works the same on Windows and Linux. The result is an open session of the share; the SMB
/// provider works through it.
/// </summary>
public sealed class WindowsNetworkShareConnector : INetworkShareConnector
{
    public Task<IAsyncDisposable> ConnectAsync(string uncPath, string? username, string? password, CancellationToken cancellationToken)
        => Task.Run<IAsyncDisposable>(() =>
        {
            // Both kinds of separator, and doubled ones, are accepted: \\srv\backups\daily and
            // //srv/backups/daily both give [srv, backups, daily], which are the host, the share
            // and the folder.
            var parts = uncPath.Split('\\', '/').Where(part => part.Length > 0).ToArray();
            if (parts.Length < 2)
            {
                throw new BackupManagerException(ErrorCategory.Validation,
                    $"«{uncPath}» — не сетевая папка: нужен вид \\\\сервер\\папка", "Not a UNC path: " + uncPath);
            }

            var client = new SMB2Client();
            // An IP literal is connected to directly; anything else is passed on as a server name.
            var connected = IPAddress.TryParse(parts[0], out var address)
                ? client.Connect(address, SMBTransportType.DirectTCPTransport)
                : client.Connect(parts[0], SMBTransportType.DirectTCPTransport);
            if (!connected)
            {
                throw new BackupManagerException(ErrorCategory.Network,
                    $"сервер «{parts[0]}» не отвечает по SMB (порт 445)", "SMB2Client.Connect failed: " + parts[0]);
            }
            try
            {
                // "DOMAIN\user" and "user@domain" carry the domain; no user logs in as a guest.
                var (domain, user) = username?.Split('\\') is [var d, var u] ? (d, u)
                    : username?.Split('@') is [var n, var m] ? (m, n)
                    : (string.Empty, username ?? string.Empty);
                Check(client.Login(domain, user, password ?? string.Empty), parts[1]);
                // Cancellation is checked here only between the blocking calls.
                cancellationToken.ThrowIfCancellationRequested();
                var store = client.TreeConnect(parts[1], out var status);
                Check(status, parts[1]);
                // With only a host and a share, the folder is empty.
                return new SmbShareSession(client, store, string.Join('\\', parts[2..]));
            }
            catch
            {
                // Any failure from login on, including one raised by Check, closes the connection
                // before the error is rethrown.
                client.Disconnect();
                throw;
            }
        }, cancellationToken);

    private static void Check(NTStatus status, string share)
    {
        if (status == NTStatus.STATUS_SUCCESS)
        {
            return;
        }
        // Statuses without a case of their own become Network errors that name the status.
        var (category, text) = status switch
        {
            NTStatus.STATUS_LOGON_FAILURE or NTStatus.STATUS_WRONG_PASSWORD =>
                (ErrorCategory.Auth, "сервер не принял имя пользователя или пароль"),
            NTStatus.STATUS_ACCOUNT_DISABLED or NTStatus.STATUS_ACCOUNT_LOCKED_OUT or NTStatus.STATUS_PASSWORD_EXPIRED =>
                (ErrorCategory.Auth, "учётная запись на сервере отключена, заблокирована или её пароль истёк"),
            NTStatus.STATUS_BAD_NETWORK_NAME => (ErrorCategory.Validation, $"общей папки «{share}» на сервере нет"),
            NTStatus.STATUS_ACCESS_DENIED => (ErrorCategory.Auth, $"к общей папке «{share}» нет доступа"),
            _ => (ErrorCategory.Network, "сервер SMB отказал: " + status),
        };
        throw new BackupManagerException(category, text, "SMB status " + status);
    }
}

/// <summary>An open SMB share: the file store and the folder inside the share (backslash-separated, may be empty).</summary>
internal sealed class SmbShareSession(SMB2Client client, ISMBFileStore store, string folder) : IAsyncDisposable
{
    public ISMBFileStore Store { get; } = store;

    public string Folder { get; } = folder;

    public ValueTask DisposeAsync()
    {
        // Closes in the reverse order of opening: the share tree, then the logon, then the
        // connection.
        Store.Disconnect();
        client.Logoff();
        client.Disconnect();
        return ValueTask.CompletedTask;
    }
}
