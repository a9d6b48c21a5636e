/*
 * Checks that a Telegram send answered with HTTP 502 is stored as one row in outgoing_messages,
 * with the channel, chat id, text, one attempt and the error description. It then checks that
 * RetryQueuedAsync delivers the row only after the clock has moved on and that the table ends
 * empty.
 */
using BackupManager.Core.Model;
using Dapper;

namespace BackupManager.Hub.Tests;

public sealed class HubNotifierTests
{
    [Fact]
    public async Task AFailedSendIsQueuedAndDeliveredOnTheNextRetry()
    {
        await using var hub = new TestHub();
        await using var api = await BotApiStandIn.StartAsync();
        var settings = await hub.TelegramToAsync(api);
        api.Answer = _ => (502, """{"ok":false,"error_code":502,"description":"Bad Gateway"}""");

        await hub.Notifier.NotifyAboutReportAsync(hub.Report(TimeSpan.Zero, BackupStatus.Failed), settings, CancellationToken.None);

        using (var connection = await hub.Database.OpenAsync(CancellationToken.None))
        {
            var queued = (await connection.QueryAsync<(string Channel, string ChatId, string Text, long Attempts, string Error)>(
                "SELECT channel, chat_id, text, attempts, last_error FROM outgoing_messages;")).Single();
            Assert.Equal(("telegram", "42", 1L), (queued.Channel, queued.ChatId, queued.Attempts));
            Assert.Contains("диск переполнен", queued.Text);
            Assert.Contains("Bad Gateway", queued.Error);
        }

        api.Answer = _ => (200, """{"ok":true,"result":true}""");
        // Right after the failure the row is not yet due, so no message goes out. Three minutes
        // later one does, which makes two calls to the Bot API in all: the failed first send and
        // the retry.
        Assert.Equal(0, await hub.Notifier.RetryQueuedAsync(settings, CancellationToken.None));
        hub.Clock.Now += TimeSpan.FromMinutes(3);
        Assert.Equal(1, await hub.Notifier.RetryQueuedAsync(settings, CancellationToken.None));
        Assert.Equal(2, api.Texts().Count());
        using (var connection = await hub.Database.OpenAsync(CancellationToken.None))
            Assert.Equal(0L, await connection.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM outgoing_messages;"));
    }
}
