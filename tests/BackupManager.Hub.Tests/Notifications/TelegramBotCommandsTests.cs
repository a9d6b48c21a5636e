/*
 * Runs one poll of HubTelegramBot against a local bot API that returns three updates: /problems
 * from chat 42, then /status and /help from chat 777. Chat 42 gets the list of problems; chat 777
 * is remembered as unknown and answered once.
 */
using BackupManager.Core.Model;
using BackupManager.Hub.Notifications;
using BackupManager.Hub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class TelegramBotCommandsTests
{
    [Fact]
    public async Task ARecipientGetsItsProblemsAndAnUnknownChatIsRememberedAndToldOnce()
    {
        await using var hub = new TestHub();
        await using var api = await BotApiStandIn.StartAsync();
        var settings = await hub.TelegramToAsync(api);
        // A failed report one hour old falls inside the last day, so /problems lists it.
        await hub.Repository.SaveReportAsync(hub.Report(TimeSpan.FromHours(1), BackupStatus.Failed), CancellationToken.None);
        // Every method but getUpdates gets a plain success answer, so each reply goes through.
        api.Answer = method => method == "getUpdates"
            ? (200, """
                {"ok":true,"result":[
                {"update_id":1,"message":{"chat":{"id":42,"first_name":"Анна"},"text":"/problems"}},
                {"update_id":2,"message":{"chat":{"id":777,"first_name":"Пётр"},"text":"/status"}},
                {"update_id":3,"message":{"chat":{"id":777,"first_name":"Пётр"},"text":"/help"}}]}
                """)
            : (200, """{"ok":true,"result":true}""");
        var bot = new HubTelegramBot(hub.Transport, hub.Secrets, hub.Repository, hub.Bots, hub.License, hub.Clock,
            NullLogger<HubTelegramBot>.Instance);

        // The result, 3, matches the number of updates in the answer.
        Assert.Equal(3, await bot.PollOnceAsync(settings, "TOKEN", TimeSpan.Zero, CancellationToken.None));

        var answers = api.Texts().ToList();
        // Only two replies are sent: chat 777 is told it is not connected once, not for each of
        // its two messages.
        Assert.Equal(2, answers.Count);
        Assert.StartsWith("Сбои и предупреждения за сутки: 1", answers[0]);
        Assert.Contains("Ромашка / PC-1 · Бухгалтерия\n    диск переполнен", answers[0]);
        Assert.Equal(BotTexts.NotConnected("777"), answers[1]);
        // The unknown chat is stored with its first name as title and the text of its last
        // message.
        var stranger = (await hub.Bots.GetChatsAsync(CancellationToken.None)).Single(c => c.ChatId == "777");
        Assert.Equal(("Пётр", "/help"), (stranger.Title, stranger.LastText));
        // The cursor becomes 4, one past the highest update_id of 3, so the next poll asks only
        // for newer updates.
        Assert.Equal("4", await hub.Bots.GetCursorAsync(HubChannel.Telegram, CancellationToken.None));
    }
}
