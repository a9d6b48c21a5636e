using BackupManager.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Security;

/// <summary>The secret store of a Windows service.</summary>
public static class SecretStoreFactory
{
    /// <summary>DPAPI needs a package this build does not reference, so Windows gets the same AES-GCM file store, its folder limited to the service account.</summary>
    public static ISecretStore Create(IAppPaths paths, ILoggerFactory loggerFactory)
        => new FileSecretStore(paths, loggerFactory.CreateLogger<FileSecretStore>());
}
