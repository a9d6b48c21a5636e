using BackupManager.Core.Model;

namespace BackupManager.Core.Abstractions;

/// <summary>Opens storage providers.</summary>
public interface IStorageProviderFactory
{
    /// <summary>A provider for the target's kind, with its password read from the secret store.</summary>
    Task<IStorageProvider> CreateAsync(StorageTarget target, CancellationToken cancellationToken);
}
