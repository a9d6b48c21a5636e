/*
 * Checks on the shared Hub that the License page shows why a key was refused and that
 * disconnecting a public key it does not know is reported on the page.
 */
using System.Net;

namespace BackupManager.Hub.Tests;

[Collection("Program")]
public sealed class LicensePageTests
{
    [Fact]
    public async Task AKeyIsRefusedWithItsReasonAndAnUnknownComputerIsNotDisconnected()
    {
        var (client, _) = await HubApp.Shared.SignedInAsync();

        // The key is signed by a key id that is not among the known ones, so it is refused and no
        // licence is shown.
        await HubApp.PostAsync(client, "/Settings/License", "Key", ("key", "LIC1.0a1b2c3d.e30.AAAA"));
        var page = WebUtility.HtmlDecode(await client.GetStringAsync("/Settings/License"));
        Assert.Contains("say bad", page);
        Assert.Contains("Ключ не принят: ключ подписан ключом «0a1b2c3d», которого нет среди ключей DralaRex", page);
        Assert.Contains("Лицензии нет", page);

        await HubApp.PostAsync(client, "/Settings/License", "Disconnect", ("publicKey", "no-such-key"));
        Assert.Contains("Такого компьютера центр не знает", WebUtility.HtmlDecode(await client.GetStringAsync("/Settings/License")));
    }
}
