using System.Net;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Notifications;
using BackupManager.Hub.Services;
using BackupManager.Infrastructure.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

/// <summary>Settings file, admin password and recovery code, console reset, direct-port access.</summary>
public sealed class AccessTests : IDisposable
{
    private readonly HubPaths _paths =
        new HubPaths(Path.Combine(Path.GetTempPath(), "hub-access-" + Guid.NewGuid().ToString("N"))).EnsureCreated();

    public void Dispose() => Directory.Delete(_paths.DataDirectory, true);

    private FileSecretStore Secrets() => new(new HubAppPaths(_paths), NullLogger<FileSecretStore>.Instance);

    private HubSettingsRepository Repository() => new(_paths, NullLogger<HubSettingsRepository>.Instance);

    [Fact]
    public async Task Settings_are_the_defaults_without_a_file_and_round_trip()
    {
        Assert.Same(HubSettings.Default, await Repository().GetAsync());

        await Repository().SaveAsync(HubSettings.Default with
        {
            Network = HubNetworkSettings.Default with { LastPublicAddress = "203.0.113.7", PublicHostNames = ["hub.example"] },
            Email = HubEmailSettings.Default with { Host = "127.0.0.1", Port = 2525 }
        });
        var read = await Repository().GetAsync();

        Assert.Equal("203.0.113.7", read.Network.DetectedAddress);
        Assert.Equal(["hub.example"], read.Network.PublicHostNames);
        Assert.Equal(2525, read.Email.ToOptions(null).Port);
        Assert.Equal(MailSecurity.StartTls, read.Email.Security);
        Assert.Equal(HubSettings.Default.PollInterval, read.PollInterval);
    }

    [Fact]
    public void Password_hash_verifies_the_right_password_and_refuses_a_wrong_one()
    {
        var administration = AdminPassword.WithPassword(AdministrationSettings.Default, "correct horse");

        Assert.True(AdminPassword.Verify(administration, "Admin", "correct horse"));
        Assert.False(AdminPassword.Verify(administration, "admin", "correct horsE"));
        Assert.False(AdminPassword.Verify(administration, "root", "correct horse"));
        Assert.False(AdminPassword.Verify(AdministrationSettings.Default, "admin", ""));
    }

    [Fact]
    public void Recovery_code_works_once()
    {
        var code = AdminRecovery.NewCode();
        var administration = AdminRecovery.WithRecoveryCode(AdministrationSettings.Default, code);
        Assert.True(AdminRecovery.VerifyRecoveryCode(administration, code.ToLowerInvariant().Replace('-', ' ')));

        // As the reset page does after a good code: new password, new code.
        var reset = AdminRecovery.WithRecoveryCode(AdminRecovery.Reset(administration, "admin", "new password"), AdminRecovery.NewCode());

        Assert.False(AdminRecovery.VerifyRecoveryCode(reset, code));
        Assert.True(AdminPassword.Verify(reset, "admin", "new password"));
    }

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

    [Theory]
    [InlineData("192.168.1.10", true)]
    [InlineData("10.0.0.5", true)]
    [InlineData("127.0.0.1", true)]
    [InlineData("fd12::1", true)]
    [InlineData("::ffff:172.16.0.1", true)]
    [InlineData("203.0.113.7", false)]
    [InlineData("172.32.0.1", false)]
    [InlineData("2001:db8::1", false)]
    public void Local_network_is_told_from_public_addresses(string address, bool local)
        => Assert.Equal(local, HubDirectAccess.IsLocalNetwork(IPAddress.Parse(address)));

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
