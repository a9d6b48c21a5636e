/*
 * Starts a fresh Hub for each test to check what a first start does. It creates the database and
 * config, sends anonymous visitors to Login, lets the handed-over password sign in and Logout sign
 * out, and applies installer handover files for the ports and password before deleting them.
 */
using System.Net;
using BackupManager.Hub.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Hub.Tests;

[Collection("Program")]
public sealed class StartTests
{
    [Fact]
    public async Task StartMakesTheDataFolderAndSendsStrangersToLogin()
    {
        await using var hub = new HubApp();
        var client = hub.Browser();

        var response = await client.GetAsync("/");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Compared ignoring case, so "/Login" and "/login" both pass.
        Assert.StartsWith("/Login", response.Headers.Location!.PathAndQuery, StringComparison.OrdinalIgnoreCase);
        Assert.True(File.Exists(Path.Combine(hub.DataDirectory, "hub.db")));
        Assert.True(File.Exists(Path.Combine(hub.DataDirectory, "config", "hub.json")));
    }

    [Fact]
    public async Task LoginWithTheHandedOverPasswordOpensTheOverviewAndLogoutClosesIt()
    {
        await using var hub = new HubApp();
        var (client, location) = await hub.SignedInAsync();
        Assert.NotNull(location);
        Assert.DoesNotContain("Login", location);

        var overview = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, overview.StatusCode);

        var token = await HubApp.TokenAsync(client, "/");
        // Logout is a form post, so it needs the antiforgery token read from the overview page.
        await client.PostAsync("/Logout", new FormUrlEncodedContent([new("__RequestVerificationToken", token)]));
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task InstallerHandoversSetThePortsAndThePasswordAndAreDeleted()
    {
        await using var hub = new HubApp();
        // Clearing MIBETRO_PASSWORD leaves the handover file as the only source of the password.
        Environment.SetEnvironmentVariable("MIBETRO_PASSWORD", null);
        var config = Directory.CreateDirectory(Path.Combine(hub.DataDirectory, "config")).FullName;
        // "LocalPort = 18080" is read despite its case and spaces, giving 18080, and securePort=0
        // gives 0. "bad line" is skipped, and directPort=99999 does not take effect, so the
        // default is kept.
        File.WriteAllText(Path.Combine(config, "initial-network.txt"), "LocalPort = 18080\nsecurePort=0\nbad line\ndirectPort=99999\n");
        // The leading space and the trailing newline are trimmed, so the password is
        // "installer-password-1".
        File.WriteAllText(Path.Combine(config, "initial-password.txt"), " installer-password-1\n");

        var (_, location) = await hub.SignedInAsync("installer-password-1");

        Assert.DoesNotContain("Login", location);
        var network = (await hub.Services.GetRequiredService<HubSettingsRepository>().GetAsync()).Network;
        Assert.Equal((18080, 0, HubNetworkSettings.Default.DirectPort), (network.LocalPort, network.SecurePort, network.DirectPort));
        // Both handover files are deleted once they have been used.
        Assert.Empty(Directory.GetFiles(config, "initial-*"));
    }
}
