/*
 * Drives the Access settings page of the shared Hub as a signed-in admin: a pass is issued,
 * downloaded once as a PKCS#12 file and revoked, guard settings are saved and read back from the
 * settings repository, and the Diagnostics fragment is fetched.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using BackupManager.Hub.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Hub.Tests;

/// <summary>The Access page: a pass issued, handed out once as .p12 and revoked; guard settings; the Diagnostics fragment.</summary>
[Collection("Program")]
public sealed class AccessPageTests
{
    [Fact]
    public async Task PassIsHandedOutOnceAndRevokedAndGuardSettingsAreSaved()
    {
        var hub = HubApp.Shared;
        var (client, _) = await hub.SignedInAsync();

        var issued = await HubApp.PostAsync(client, "/Settings/Access", "Issue",
            ("name", "Access test"), ("note", ""), ("filePassword", "file-secret-1"));
        // Issuing redirects to a page whose Refresh header carries the one-time download address
        // after url=.
        var page = await client.GetAsync(issued.Headers.Location);
        var download = page.Headers.GetValues("Refresh").Single().Split("url=")[1];
        var file = await client.GetAsync(download);
        Assert.Equal("application/x-pkcs12", file.Content.Headers.ContentType?.MediaType);
        // The file opens with the password chosen when the pass was issued.
        using var pass = X509CertificateLoader.LoadPkcs12(await file.Content.ReadAsByteArrayAsync(), "file-secret-1");
        // A second request to the same address redirects instead of serving the file again.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync(download)).StatusCode);

        Assert.Contains(pass.Thumbprint, await client.GetStringAsync("/Settings/Access"));
        await HubApp.PostAsync(client, "/Settings/Access", "Revoke", ("thumbprint", pass.Thumbprint));
        Assert.DoesNotContain(pass.Thumbprint, await client.GetStringAsync("/Settings/Access"));

        // No notifyOnAttack field is posted, so NotifyOnAttack is saved false; banMinutes 30 is
        // stored as a BanTime of thirty minutes.
        await HubApp.PostAsync(client, "/Settings/Access", "Guard", ("enabled", "true"), ("trustLocalNetwork", "true"),
            ("failuresBeforeBan", "7"), ("banMinutes", "30"), ("maxPerAddress", "20"), ("maxPerMinute", "120"),
            ("maxConcurrent", "200"), ("trusted", "203.0.113.7, 198.51.100.0/24"));
        var guard = (await hub.Services.GetRequiredService<HubSettingsRepository>().GetAsync()).Network.Guard;
        Assert.Equal((7, TimeSpan.FromMinutes(30), false), (guard.FailuresBeforeBan, guard.BanTime, guard.NotifyOnAttack));
        // The comma-separated trusted list is split and trimmed into one address or range per
        // entry.
        Assert.Equal(["203.0.113.7", "198.51.100.0/24"], guard.TrustedAddresses);

        Assert.StartsWith("<p id=\"public-access\">", await client.GetStringAsync("/Settings/Access?handler=Diagnostics"));
    }
}
