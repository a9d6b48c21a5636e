/*
 * Gets a signed-in client from the shared HubApp and reads the update status JSON from the page's
 * Status handler. It then posts the Install handler and checks that the page shows the refusal
 * text together with its reason.
 */
using System.Net;
using System.Text.Json;

namespace BackupManager.Hub.Tests;

[Collection("Program")]
public sealed class UpdatePageTests
{
    [Fact]
    public async Task TheStatusPollAnswersAndInstallIsRefusedWithAReason()
    {
        var (client, _) = await HubApp.Shared.SignedInAsync();

        using var status = JsonDocument.Parse(await client.GetStringAsync("/Settings/Update?handler=Status"));
        Assert.False(status.RootElement.GetProperty("inProgress").GetBoolean());
        Assert.False(string.IsNullOrEmpty(status.RootElement.GetProperty("hubVersion").GetString()));

        await HubApp.PostAsync(client, "/Settings/Update", "Install");
        var page = WebUtility.HtmlDecode(await client.GetStringAsync("/Settings/Update"));
        Assert.Contains("не запущено: ", page);
        Assert.Contains("say bad", page);
    }
}
