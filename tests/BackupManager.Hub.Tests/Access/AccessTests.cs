using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Services;
using BackupManager.Infrastructure.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

/// <summary>Console password reset and direct-port access.</summary>
public sealed class AccessTests : IDisposable
{
    private readonly HubPaths _paths =
        new HubPaths(Path.Combine(Path.GetTempPath(), "hub-access-" + Guid.NewGuid().ToString("N"))).EnsureCreated();

    public void Dispose() => Directory.Delete(_paths.DataDirectory, true);

    private FileSecretStore Secrets() => new(new HubAppPaths(_paths), NullLogger<FileSecretStore>.Instance);

    private HubSettingsRepository Repository() => new(_paths, NullLogger<HubSettingsRepository>.Instance);

    [Fact]
    public async Task Console_reset_is_applied_at_the_next_start()
    {
        var repository = Repository();
        await repository.SaveAsync(HubSettings.Default with
        {
            Administration = AdminPassword.WithPassword(AdministrationSettings.Default, "old password")
        });
        var input = Console.In;
        Console.SetIn(new StringReader("new password\nnew password\n"));
        try
        {
            Assert.Equal(0, HubPasswordReset.RunConsole(_paths));
        }
        finally
        {
            Console.SetIn(input);
        }

        var secrets = Secrets();
        await HubPasswordReset.ApplyHandoverAsync(_paths, repository, secrets, Serilog.Core.Logger.None);
        var administration = (await Repository().GetAsync()).Administration;

        Assert.True(AdminPassword.Verify(administration, "admin", "new password"));
        Assert.False(AdminPassword.Verify(administration, "admin", "old password"));
        Assert.Empty(Directory.GetFiles(_paths.ConfigDirectory, "password-reset*"));
        Assert.True(AdminRecovery.VerifyRecoveryCode(administration,
            (await secrets.GetAsync(AdminRecovery.PendingSecretId, default))!));
    }

    [Fact]
    public async Task Direct_access_refuses_a_wrong_code_and_keeps_its_certificate()
    {
        var access = new HubDirectAccess(_paths, Secrets(), TimeProvider.System, NullLogger<HubDirectAccess>.Instance);
        await access.WarmUpAsync();
        var code = await access.GetCodeAsync(default);

        Assert.True(await access.IsAuthorizedAsync("Bearer " + code, default));
        Assert.False(await access.IsAuthorizedAsync("Bearer AAAA-BBBB-CCCC", default));
        Assert.False(await access.IsAuthorizedAsync(null, default));

        await access.RenewCodeAsync(default);
        Assert.False(await access.IsAuthorizedAsync("Bearer " + code, default));

        var restarted = new HubDirectAccess(_paths, Secrets(), TimeProvider.System, NullLogger<HubDirectAccess>.Instance);
        await restarted.WarmUpAsync();
        Assert.Equal(access.Certificate.Thumbprint, restarted.Certificate.Thumbprint);
    }
}
