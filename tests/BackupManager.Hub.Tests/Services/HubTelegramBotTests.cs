using BackupManager.Hub.Data;
using BackupManager.Hub.Notifications;
using BackupManager.Hub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class HubTelegramBotTests
{
    [Fact]
    public async Task TheBotAnswersStatusToARecipientAndMovesItsCursor()
    {
        await using var hub = new TestHub();
        await using var api = await BotApiStandIn.StartAsync();
        var settings = await hub.TelegramToAsync(api);
        await hub.Repository.SaveReportAsync(hub.Report(TimeSpan.FromHours(1)), CancellationToken.None);
        api.Answer = method => method == "getUpdates"
            ? (200, """{"ok":true,"result":[{"update_id":7,"message":{"chat":{"id":42,"first_name":"Анна"},"from":{"is_bot":false},"text":"/status"}}]}""")
            : (200, """{"ok":true,"result":true}""");
        var bot = new HubTelegramBot(hub.Transport, hub.Secrets, hub.Repository, hub.Bots, hub.License, hub.Clock,
            NullLogger<HubTelegramBot>.Instance);

        Assert.Equal(1, await bot.PollOnceAsync(settings, "TOKEN", TimeSpan.Zero, CancellationToken.None));

        var answer = Assert.Single(api.Texts());
        Assert.StartsWith("📊 Центр отчётов", answer);
        Assert.Contains("Клиентов: 1, компьютеров: 1", answer);
        Assert.Contains("Лицензия: ", answer);
        Assert.Equal("8", await hub.Bots.GetCursorAsync(HubChannel.Telegram, CancellationToken.None));
        Assert.Equal("Анна", Assert.Single(await hub.Bots.GetChatsAsync(CancellationToken.None)).Title);
    }
}
