/*
 * Posts the Settings page's Password, Network and RestartService forms on the shared signed-in Hub
 * and reads the message on the page each post redirects to. The password test changes the admin
 * password and sets it back in finally, because other tests sign in with HubApp.Password.
 */
using System.Net;
using BackupManager.Hub.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Hub.Tests;

/// <summary>The Settings page's password and network forms, on the shared Hub (the password is put back).</summary>
[Collection("Program")]
public sealed class SettingsAdminTests
{
    private static async Task<string> SaidAsync(HttpClient client, HttpResponseMessage response)
    {
        // Each form here answers with a redirect. The message is read from the page at the
        // Location header, HTML-decoded so that the Cyrillic text compares plainly.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return WebUtility.HtmlDecode(await client.GetStringAsync(response.Headers.Location));
    }

    [Fact]
    public async Task PasswordChangeNeedsTheCurrentPasswordAndTakesTheNewOne()
    {
        var hub = HubApp.Shared;
        var (client, _) = await hub.SignedInAsync();

        Assert.Contains("Текущий пароль не подходит.", await SaidAsync(client, await HubApp.PostAsync(client, "/Settings", "Password",
            ("current", "wrong"), ("password", "changed-password-1"), ("repeat", "changed-password-1"))));
        try
        {
            Assert.Contains("Пароль изменён.", await SaidAsync(client, await HubApp.PostAsync(client, "/Settings", "Password",
                ("current", HubApp.Password), ("password", "changed-password-1"), ("repeat", "changed-password-1"))));
            // Signing in with the new password must not end on the Login page.
            Assert.DoesNotContain("Login", (await hub.SignedInAsync("changed-password-1")).Location);
        }
        finally
        {
            await HubApp.PostAsync(client, "/Settings", "Password",
                ("current", "changed-password-1"), ("password", HubApp.Password), ("repeat", HubApp.Password));
        }
    }

    [Fact]
    public async Task NetworkFormSavesPortsAndNamesAndRestartIsWindowsOnly()
    {
        var hub = HubApp.Shared;
        var (client, _) = await hub.SignedInAsync();

        // Setting both the local and the secure port to 0 is refused.
        Assert.Contains("Нельзя выключить оба входа", await SaidAsync(client, await HubApp.PostAsync(client, "/Settings", "Network",
            ("localPort", "0"), ("securePort", "0"), ("publicHostNames", ""))));
        Assert.Contains("Сетевые настройки сохранены", await SaidAsync(client, await HubApp.PostAsync(client, "/Settings", "Network",
            ("localPort", "8080"), ("securePort", "9443"), ("publicHostNames", "hub.example; HUB.example other.example"))));
        var network = (await hub.Services.GetRequiredService<HubSettingsRepository>().GetAsync()).Network;
        Assert.Equal(["hub.example", "other.example"], network.PublicHostNames);

        // Restart is expected to be refused here with a message that it works only for the Windows
        // service.
        Assert.Contains("только для службы Windows",
            await SaidAsync(client, await HubApp.PostAsync(client, "/Settings", "RestartService")));
    }
}
