/*
 * Saves a report three days old and calls AlertSilenceAsync twice, expecting exactly one silence
 * alert sent to Telegram. It then saves a fresh report and expects no further message.
 */
namespace BackupManager.Hub.Tests;

public sealed class ReportPollingWorkerTests
{
    [Fact]
    public async Task ASilentClientIsAlertedOnceUntilItReportsAgain()
    {
        await using var hub = new TestHub();
        await using var api = await BotApiStandIn.StartAsync();
        var settings = await hub.TelegramToAsync(api);
        await hub.Repository.SaveReportAsync(hub.Report(TimeSpan.FromDays(3)), CancellationToken.None);
        var worker = hub.Worker();

        await worker.AlertSilenceAsync(settings, CancellationToken.None);
        // The second call must not repeat the alert for the same silence.
        await worker.AlertSilenceAsync(settings, CancellationToken.None);

        var alert = Assert.Single(api.Texts());
        Assert.Contains("«Ромашка» молчит", alert);

        // A new report re-arms the alarm; while it is fresh there is nothing to say.
        await hub.Repository.SaveReportAsync(hub.Report(TimeSpan.Zero), CancellationToken.None);
        await worker.AlertSilenceAsync(settings, CancellationToken.None);
        Assert.Single(api.Texts());
    }
}
