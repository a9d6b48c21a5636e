/*
 * Starts a small local web server whose /address route returns a fixed address and whose /check
 * route returns open false. MIBETRO_ADDRESS_CHECK_URL points a fresh Hub at that server, and the
 * test checks that the Access settings page shows the address. The page is polled because the
 * address may not appear on the first load.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Tests;

[Collection("Program")]
public sealed class PublicAddressCheckTests
{
    /// <summary>The public-address check at start asks the check server (MIBETRO_ADDRESS_CHECK_URL); the Access page shows what it saw.</summary>
    [Fact]
    public async Task TheAccessPageShowsTheAddressTheCheckServerSaw()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the system pick a free port; checkServer.Urls.First() gives the bound
        // address once the server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var checkServer = builder.Build();
        checkServer.MapGet("/address", () => Results.Json(new { address = "203.0.113.9" }));
        checkServer.MapGet("/check", () => Results.Json(new { open = false }));
        await checkServer.StartAsync();

        Environment.SetEnvironmentVariable("MIBETRO_ADDRESS_CHECK_URL", checkServer.Urls.First());
        try
        {
            await using var hub = new HubApp();
            var (client, _) = await hub.SignedInAsync();
            var page = "";
            // Tries up to 50 times, 200 ms apart (about 10 seconds), stopping as soon as the
            // address appears.
            for (var tries = 0; tries < 50 && !page.Contains("203.0.113.9"); tries++, await Task.Delay(200))
            {
                page = WebUtility.HtmlDecode(await client.GetStringAsync("/Settings/Access"));
            }
            Assert.Contains("203.0.113.9", page);
        }
        finally
        {
            // Cleared in finally so that Hubs started by later tests in the collection do not use
            // this server.
            Environment.SetEnvironmentVariable("MIBETRO_ADDRESS_CHECK_URL", null);
        }
    }
}
