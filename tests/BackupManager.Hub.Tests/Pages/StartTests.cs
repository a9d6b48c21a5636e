using System.Net;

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
        await client.PostAsync("/Logout", new FormUrlEncodedContent([new("__RequestVerificationToken", token)]));
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/")).StatusCode);
    }
}
