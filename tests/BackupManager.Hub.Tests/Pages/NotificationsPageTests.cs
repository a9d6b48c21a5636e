/*
 * Checks the notifications page end to end on the shared signed-in Hub. It saves Telegram settings
 * that point at a local bot API server, adds one recipient and asks for a test send. It then
 * checks the delivery line on the page and the single message that server received. The finally
 * block undoes both changes because later tests use the same Hub.
 */
using System.Net;

namespace BackupManager.Hub.Tests;

[Collection("Program")]
public sealed class NotificationsPageTests
{
    private const string Page = "/Settings/Notifications";

    [Fact]
    public async Task SavedTelegramSettingsAndAnAddedRecipientCarryATestSend()
    {
        await using var api = await BotApiStandIn.StartAsync();
        var (client, _) = await HubApp.Shared.SignedInAsync();
        try
        {
            await HubApp.PostAsync(client, Page, "Telegram",
                ("enabled", "true"), ("token", "123:T"), ("apiBaseUrl", api.BaseUrl), ("notifyOnFailure", "true"));
            await HubApp.PostAsync(client, Page, "SaveRecipient",
                ("channel", "telegram"), ("chatId", "1001"), ("title", "Анна"), ("allClients", "true"));

            // The test send names only the channel, so it goes to every saved Telegram recipient,
            // which here is chat 1001 alone, giving "1 of 1".
            var answer = await HubApp.PostAsync(client, Page, "TestSend", ("channel", "telegram"));

            Assert.Contains("Telegram: доставлено 1 из 1.", WebUtility.HtmlDecode(await answer.Content.ReadAsStringAsync()));
            Assert.Contains("Пробное сообщение центра отчётов", Assert.Single(api.Texts()));
            Assert.Contains(api.Calls, c => c.Method == "sendMessage" && c.Body.GetProperty("chat_id").GetString() == "1001");
        }
        finally
        {
            // Runs even when an assert fails, since HubApp.Shared outlives this test; the
            // recipient is removed by its channel and chat id.
            await HubApp.PostAsync(client, Page, "Telegram", ("apiBaseUrl", api.BaseUrl));
            await HubApp.PostAsync(client, Page, "RemoveRecipient", ("channel", "telegram"), ("chatId", "1001"));
        }
    }
}
