using BackupManager.Core.Model;
using BackupManager.Hub.Configuration;

namespace BackupManager.Hub.Tests;

public sealed class PollingRoundTests
{
    /// <summary>
    /// Without a licence a round stops at the check: the administrator hears of the licence once,
    /// and a client with an old report is not called silent, since nothing was looked at.
    /// </summary>
    [Fact]
    public async Task ARoundStoppedAtTheLicenceCheckTellsOfTheLicenceOnceAndJudgesNoSilence()
    {
        await using var hub = new TestHub();
        await using var api = await BotApiStandIn.StartAsync();
        var settings = await hub.TelegramToAsync(api) with
        {
            Storage = HubStorageSettings.Default with { Kind = StorageKind.LocalDirectory, Host = hub.Paths.DataDirectory },
        };
        await hub.Settings.SaveAsync(settings);
        await hub.Repository.SaveReportAsync(hub.Report(TimeSpan.FromDays(3)), CancellationToken.None);
        var worker = hub.Worker();

        await worker.RunRoundAsync(settings, CancellationToken.None);
        await worker.RunRoundAsync(settings, CancellationToken.None);

        var notice = Assert.Single(api.Texts());
        Assert.Contains("Лицензии нет", notice);
    }
}
