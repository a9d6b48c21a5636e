namespace BackupManager.Core.Abstractions;

/// <summary>Folder layout of the application's data.</summary>
public interface IAppPaths
{
    string SecretsDirectory { get; }
    string StateDirectory { get; }
}
