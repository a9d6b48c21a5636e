/*
 * Sends five kinds of events through HubNotifier and checks which reach Telegram and which reach
 * Max, and with what text. Telegram is a local bot API; Max goes through an in-memory HTTP handler
 * that records every request.
 */
using System.Net;
using System.Text.Json;
using BackupManager.Core.Model;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Notifications;
using BackupManager.Hub.Services;
using BackupManager.Infrastructure.Notifications;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class ReportEventNotificationTests
{
    [Fact]
    public async Task EachEventReachesTheRecipientsThatWantItByTelegramAndMax()
    {
        await using var hub = new TestHub();
        await using var telegram = await BotApiStandIn.StartAsync();
        var settings = await hub.TelegramToAsync(telegram);
        // NotifyOnSuccess lets the successful report reach Telegram too; Max is pointed at a
        // closed local port, but requests reach the MaxApi handler instead of the network.
        settings = settings with
        {
            Telegram = settings.Telegram with { NotifyOnSuccess = true },
            Max = HubMaxSettings.Default with { Enabled = true, ApiBaseUrl = "https://127.0.0.1:9" },
        };
        // The Max token must exist in the secret store for Max sends to be attempted.
        await hub.Secrets.SetAsync(HubMaxSettings.Default.TokenSecretId, "MAX", CancellationToken.None);
        // The Max recipient, user 501, is saved with the client name the failed report and the
        // silence event use.
        await hub.Repository.SaveRecipientAsync(HubChannel.Max, "501", "Иван", null, "Лютик", false, CancellationToken.None);
        using var max = new MaxApi();
        var notifier = new HubNotifier(hub.Settings, hub.Repository, hub.Secrets, hub.Transport,
            new MaxBotClient(NullLogger<MaxBotClient>.Instance, max), new SmtpMailSender(NullLogger<SmtpMailSender>.Instance),
            hub.Clock, NullLogger<HubNotifier>.Instance);
        var none = CancellationToken.None;

        // A zero age gives a fresh successful report.
        await notifier.NotifyAboutReportAsync(hub.Report(TimeSpan.Zero), settings, none);
        await notifier.NotifyAboutReportAsync(hub.Report(TimeSpan.Zero, BackupStatus.Failed) with { ClientName = "Лютик" }, settings, none);
        await notifier.NotifyAboutSilenceAsync(["Лютик"], settings, none);
        await notifier.NotifyAboutNewMachineAsync(new ClientIdentityRequest { ClientName = "Лютик", MachineName = "PC-9" }, settings, none);
        await notifier.NotifyAboutRejectedAsync("Лютик", "PC-9", "подпись не сошлась", settings, none);

        // Telegram receives all five events in order, each text opening with its emoji: success,
        // failure, silence, new machine, rejection.
        Assert.Equal(["✅", "❌", "🔕", "🆕", "⛔"], telegram.Texts().Select(t => t[..t.IndexOf(' ')]));
        // Max receives only two of the five events, the failure and the silence about that client.
        Assert.Equal(2, max.Sent.Count);
        // Each Max message is addressed by user_id 501 in the query string.
        Assert.All(max.Sent, s => Assert.StartsWith("?user_id=501 ", s));
        Assert.Contains("❌ Сбой копии: Лютик / PC-1", max.Sent[0]);
        Assert.Contains("🔕 Клиент «Лютик» молчит", max.Sent[1]);
    }

    /// <summary>Max's bot API in memory: records the query and body of every message.</summary>
    private sealed class MaxApi : HttpMessageHandler
    {
        public List<string> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Reads the JSON body and keeps its text field after the request query, so a test
            // checks recipient and text in one string.
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            Sent.Add(request.RequestUri!.Query + " " + body.RootElement.GetProperty("text").GetString());
            // Answers OK with a message object to every request.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"message":{}}""") };
        }
    }
}
