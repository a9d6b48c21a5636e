/*
 * Checks HubDirectAccess over a temporary data folder. The issued code authorizes as a bearer
 * header, while a wrong code or a missing header does not. Renewing the code retires the old one,
 * and a new instance over the same folder keeps the certificate.
 */
using BackupManager.Hub.Data;
using BackupManager.Hub.Services;
using BackupManager.Infrastructure.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

/// <summary>Direct-port access.</summary>
public sealed class AccessTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder, so stored secrets are never shared between tests.
    /// </summary>
    private readonly HubPaths _paths =
        new HubPaths(Path.Combine(Path.GetTempPath(), "hub-access-" + Guid.NewGuid().ToString("N"))).EnsureCreated();

    public void Dispose() => Directory.Delete(_paths.DataDirectory, true);

    private FileSecretStore Secrets() => new(new HubAppPaths(_paths), NullLogger<FileSecretStore>.Instance);

    [Fact]
    public async Task DirectAccessRefusesAWrongCodeAndKeepsItsCertificate()
    {
        var access = new HubDirectAccess(_paths, Secrets(), TimeProvider.System, NullLogger<HubDirectAccess>.Instance);
        await access.WarmUpAsync();
        var code = await access.GetCodeAsync(default);

        Assert.True(await access.IsAuthorizedAsync("Bearer " + code, default));
        Assert.False(await access.IsAuthorizedAsync("Bearer AAAA-BBBB-CCCC", default));
        Assert.False(await access.IsAuthorizedAsync(null, default));

        await access.RenewCodeAsync(default);
        Assert.False(await access.IsAuthorizedAsync("Bearer " + code, default));

        // A second instance over the same paths, with a fresh secret store, stands for a restart.
        // Matching thumbprints show the certificate outlives it.
        var restarted = new HubDirectAccess(_paths, Secrets(), TimeProvider.System, NullLogger<HubDirectAccess>.Instance);
        await restarted.WarmUpAsync();
        Assert.Equal(access.Certificate.Thumbprint, restarted.Certificate.Thumbprint);
    }
}
