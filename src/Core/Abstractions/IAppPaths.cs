namespace BackupManager.Core.Abstractions;

/// <summary>Folder layout of the application's data.</summary>
public interface IAppPaths
{
    string DataDirectory { get; }
    string ConfigDirectory { get; }
    string HistoryDirectory { get; }
    string LogsDirectory { get; }
    string TempDirectory { get; }
    string RestoreTempDirectory { get; }
    string StateDirectory { get; }
    string SecretsDirectory { get; }

    /// <summary>Creates every folder that does not exist yet.</summary>
    void EnsureCreated();
}
