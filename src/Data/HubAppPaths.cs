/*
 * Maps the hub's HubPaths onto IAppPaths; EnsureCreated creates the HubPaths folders, then the
 * temp and state subfolders of the data directory.
 */
using BackupManager.Core.Abstractions;

namespace BackupManager.Hub.Data;

public sealed class HubAppPaths : IAppPaths
{
    private readonly HubPaths _paths;

    public HubAppPaths(HubPaths paths)
    {
        _paths = paths;
    }

    public string DataDirectory => _paths.DataDirectory;
    public string ConfigDirectory => _paths.ConfigDirectory;
    /// <summary>
    /// History shares the data directory rather than having its own folder.
    /// </summary>
    public string HistoryDirectory => _paths.DataDirectory;
    public string LogsDirectory => _paths.LogsDirectory;
    public string TempDirectory => Path.Combine(_paths.DataDirectory, "temp");
    /// <summary>
    /// Restore temp files share the same temp folder as TempDirectory.
    /// </summary>
    public string RestoreTempDirectory => Path.Combine(_paths.DataDirectory, "temp");
    public string StateDirectory => Path.Combine(_paths.DataDirectory, "state");
    public string SecretsDirectory => _paths.SecretsDirectory;

    public void EnsureCreated()
    {
        _paths.EnsureCreated();
        Directory.CreateDirectory(TempDirectory);
        Directory.CreateDirectory(StateDirectory);
    }
}
