namespace BackupManager.Core.Abstractions;

/// <summary>
/// Opens SMB network shares with the share's own credentials (on Windows, the way "net use" does),
/// so that a provider can then reach the share as a plain folder.
/// </summary>
public interface INetworkShareConnector
{
    /// <summary>
    /// Connects <paramref name="uncPath"/> (\\host\share[\folder]) with the given account
    /// (null user = the current one). Disposing the result drops the connection.
    /// </summary>
    Task<IAsyncDisposable> ConnectAsync(string uncPath, string? username, string? password, CancellationToken cancellationToken);
}
