/*
 * Starts a small web app on a free local port that answers every key request with a refusal, and
 * points a LicenseOnlineClient at it through an environment variable. The test checks that
 * HubLicenseService passes the refusal message through both its sync and its status, and leaves
 * the Hub unable to work. Once the app is stopped, a forced sync must return a no-connection
 * message instead of throwing, and the Hub stays unable to work.
 */
using BackupManager.Core.Licensing;
using BackupManager.Hub.Services;
using BackupManager.Infrastructure.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

/// <summary>MIBETRO_LICENSE_URL is process-wide, so this sits with the tests that start the Hub.</summary>
[Collection("Program")]
public sealed class LicenseOnlineCheckTests
{
    private const string Refusal = "пробный ключ не выдаётся";

    [Fact]
    public async Task TheServicesRefusalIsShownAndALostServiceDoesNotStopTheCheck()
    {
        await using var hub = new TestHub();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var site = builder.Build();
        site.MapPost("/api/v1/keys/{kind}", () => Results.Json(new { hasKey = false, status = "refused", message = Refusal }));
        await site.StartAsync();
        Environment.SetEnvironmentVariable(LicenseOnlineClient.BaseAddressVariable, site.Urls.First());
        using var online = new LicenseOnlineClient();
        // The client reaches the site after the variable is cleared, so the address is taken when
        // the client is built. Clearing it here keeps it from other tests in the same process.
        Environment.SetEnvironmentVariable(LicenseOnlineClient.BaseAddressVariable, null);
        var license = new HubLicenseService(hub.Paths, hub.Secrets, new SystemHardwareFacts(), hub.Authority, LicenseTrust.DralaRex,
            hub.Clock, NullLogger<HubLicenseService>.Instance, online);

        Assert.Equal(Refusal, await license.SyncOnlineAsync(force: false, CancellationToken.None));
        var status = await license.GetStatusAsync(CancellationToken.None);
        Assert.Equal(Refusal, status.OnlineMessage);
        Assert.False(status.Standing.CanWork);
        // An unforced second sync right after the first returns null, so it reports nothing new.
        // That is why the sync after the stop passes force: true.
        Assert.Null(await license.SyncOnlineAsync(force: false, CancellationToken.None));

        await site.StopAsync();
        var lost = await license.SyncOnlineAsync(force: true, CancellationToken.None);
        Assert.StartsWith("Сервис лицензий недоступен (нет связи с", lost);
        Assert.False((await license.GetStatusAsync(CancellationToken.None)).Standing.CanWork);
    }
}
