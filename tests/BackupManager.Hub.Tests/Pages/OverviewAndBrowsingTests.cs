/*
 * Drives the Hub's browsing pages through a BrowsingHub fixture that every test in the class
 * shares. Each test seeds reports for a client and machine with hub.SeedAsync, then reads pages or
 * posts forms and checks the HTML that comes back. hub.PostAsync takes the page the form sits on
 * and the handler URL, and its result is used as the address the post leads to. Because the
 * fixture's data is shared, each test seeds its own client names and filters or searches by them.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using BackupManager.Application.Serialization;
using BackupManager.Core.Model;

namespace BackupManager.Hub.Tests;

[Collection("Program")]
public sealed class OverviewAndBrowsingTests(BrowsingHub hub) : IClassFixture<BrowsingHub>
{
    /// <summary>
    /// Escapes text for a query string, which is needed because the client names are Cyrillic.
    /// </summary>
    private static string Q(string text) => Uri.EscapeDataString(text);

    [Fact]
    public async Task OverviewShowsDigestPanelsCalendarRowsAndQuickSearch()
    {
        await hub.SeedAsync("Обзор-сбой", "OV-BAD", "1С", failed: true);
        await hub.SeedAsync("Обзор-порядок", "OV-OK", "Почта");

        var digest = await hub.TextAsync("/?view=digest");
        // The digest groups problems into panels; the regex takes the key of the first panel whose
        // key is "bad-" plus lowercase hex, so the Group and Machine handlers can be called with
        // it.
        var group = Regex.Match(digest, "data-panel=\"group\" data-key=\"(bad-[0-9a-f]+)\"").Groups[1].Value;
        Assert.Contains("OV-BAD", await hub.TextAsync("/?handler=Group&key=" + group));
        // The client key and machine name are the lowercased forms of the seeded names, and the
        // group key goes along as "from".
        var machine = await hub.TextAsync("/?handler=Machine&clientKey=" + Q("обзор-сбой") + "&machine=ov-bad&from=" + group);
        Assert.Contains("Диск переполнен", machine);

        var calendar = await hub.TextAsync("/?view=calendar&problems=false");
        Assert.Contains("data-client=\"Обзор-сбой\"", calendar);
        // Two seeded clients match "обзор"; with skip=1 only "Обзор-порядок" is left, which shows
        // that the failed client's row came first.
        var more = await hub.TextAsync("/?handler=CalendarRows&skip=1&problems=false&q=" + Q("обзор"));
        Assert.Contains("data-client=\"Обзор-порядок\"", more);
        Assert.DoesNotContain("data-client=\"Обзор-сбой\"", more);

        // The Search handler answers JSON, and a partial lowercase query "ov-b" still finds
        // OV-BAD.
        Assert.Contains("\"machine\":\"OV-BAD\"", await hub.TextAsync("/?handler=Search&q=ov-b"));
    }

    [Fact]
    public async Task StoragePanelKeepsCapacityAndLabel()
    {
        await hub.SeedAsync("Ёмкость", "CAP-1", "Архив", kind: ReportKind.BackupRun, storage: "nas-cap");

        // Capacity is typed as free text; the Storage panel later shows it marked as entered by
        // the user.
        await hub.PostAsync("/?view=digest", "/?handler=Capacity", ("key", "nas-cap"), ("total", "2 ТБ"));
        await hub.PostAsync("/?view=digest", "/?handler=StorageLabel", ("key", "nas-cap"), ("name", "NAS в бухгалтерии"), ("note", ""));

        var panel = await hub.TextAsync("/?handler=Storage&key=nas-cap");
        Assert.Contains("2 ТБ — вписан вами", panel);
        Assert.Contains("<h2>NAS в бухгалтерии</h2>", panel);
        Assert.Contains("CAP-1", panel);
    }

    [Fact]
    public async Task BlockingPublishesASignedListIntoTheLocalMainStorage()
    {
        await hub.SeedAsync("Должник", "DEBT-1", "1С");
        // The main storage is set to a LocalDirectory folder under the Hub's data directory, so
        // the published block list can be read straight from disk.
        var store = Directory.CreateDirectory(Path.Combine(hub.App.DataDirectory, "store")).FullName;
        await hub.PostAsync("/Settings", "/Settings?handler=Storage", ("kind", "LocalDirectory"), ("host", store),
            ("port", "0"), ("username", "local"), ("remoteRootPath", "/"), ("searchDepth", "1"), ("silenceHours", "26"));

        await hub.PostAsync("/Clients", "/?handler=Block", ("clientName", "Должник"), ("reason", "не оплачено"));
        Assert.Contains("Клиент «Должник» отключён", await hub.TextAsync("/Clients?client=" + Q("Должник")));

        // The block list is written as reports/blocked.json in the main storage.
        var list = BackupJson.Deserialize<ClientBlockList>(await File.ReadAllTextAsync(Path.Combine(store, "reports", "blocked.json")))!;
        Assert.Equal("не оплачено", Assert.Single(list.Clients, c => c.ClientName == "Должник").Reason);
        // The signature is checked with the public key of the Hub's CA certificate: the list is
        // serialized again with Signature set to null and verified with RSA, SHA-256 and PKCS#1
        // padding. The signed bytes are therefore the list's own serialization without its
        // signature.
        using var ca = X509Certificate2.CreateFromPem(await File.ReadAllTextAsync(Path.Combine(hub.App.DataDirectory, "certs", "ca.crt")));
        using var key = ca.GetRSAPublicKey()!;
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes(BackupJson.Serialize(list with { Signature = null })),
            Convert.FromBase64String(list.Signature!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        // Unblocking rewrites the same file, and the client must drop out of it.
        await hub.PostAsync("/Clients", "/?handler=Unblock", ("clientName", "Должник"));
        list = BackupJson.Deserialize<ClientBlockList>(await File.ReadAllTextAsync(Path.Combine(store, "reports", "blocked.json")))!;
        Assert.DoesNotContain(list.Clients, c => c.ClientName == "Должник");
    }

    [Fact]
    public async Task RenamingAMachineReturnsToTheCardWithItsNewName()
    {
        await hub.SeedAsync("Переименование", "REN-PC", "1С");
        var card = "/Clients?client=" + Q("Переименование");

        // returnUrl is the card, so the post must lead back to that card.
        var back = await hub.PostAsync(card, "/?handler=Rename", ("clientKey", "переименование"), ("machineName", "REN-PC"),
            ("alias", "Сервер бухгалтерии"), ("returnUrl", card));

        Assert.Equal(card, back);
        // The alias is shown in bold and the original host name is kept beside it.
        Assert.Contains("<b>Сервер бухгалтерии</b> <span class=\"host\">REN-PC</span>", await hub.TextAsync(card));
    }

    [Fact]
    public async Task CollectNowStopsAtTheLicenceAndSaysWhy()
    {
        await hub.PostAsync("/?view=digest", "/?handler=Collect");

        // With no licence, Collect does not fetch anything and the digest states the reason.
        Assert.Contains("Отчёты не забраны: лицензия центра:", await hub.TextAsync("/?view=digest"));
    }

    [Fact]
    public async Task ClientsFilterOpenAFavouriteCardAndDeleteAClient()
    {
        await hub.SeedAsync("Клиент-сбой", "CL-BAD", "1С", failed: true);
        await hub.SeedAsync("Клиент-удалить", "CL-DEL", "1С");

        var failed = await hub.TextAsync("/Clients?filter=failed");
        Assert.Contains(">Клиент-сбой</a>", failed);
        Assert.DoesNotContain(">Клиент-удалить</a>", failed);

        var card = "/Clients?client=" + Q("Клиент-сбой");
        await hub.PostAsync(card, "/Clients?handler=Favorite", ("clientKey", "клиент-сбой"), ("clientName", "Клиент-сбой"), ("favorite", "true"));
        Assert.Contains("Убрать из избранного", await hub.TextAsync(card));
        // Only the text after the "Избранные клиенты" heading is searched, so the client must
        // appear in the favourites block itself; Split(...)[1] throws if the heading is missing.
        Assert.Contains(">Клиент-сбой</a>", (await hub.TextAsync("/?view=digest")).Split("Избранные клиенты")[1]);

        await hub.PostAsync("/Clients", "/Clients?handler=Delete", ("clientName", "Клиент-удалить"));
        var all = await hub.TextAsync("/Clients");
        Assert.Contains("Клиент «Клиент-удалить» удалён из центра", all);
        Assert.DoesNotContain(">Клиент-удалить</a>", all);
    }

    [Fact]
    public async Task ReportsFilterByClientAndResultAndDeleteOne()
    {
        await hub.SeedAsync("Отчётный", "REP-1", "1С", failed: true);
        var failures = "/Reports?client=" + Q("Отчётный") + "&result=fail";

        var page = await hub.TextAsync(failures);
        // The trailing space keeps "1 " from also matching counts such as 10.
        Assert.Contains("Показано отчётов: 1 ", page);
        // The report id is read from the hidden reportId field of the delete form.
        var id = Regex.Match(page, "name=\"reportId\" value=\"([^\"]+)\"").Groups[1].Value;

        // With back set to the filtered list, the delete must lead back to that same list.
        Assert.Equal(failures, await hub.PostAsync(failures, "/Reports?handler=Delete", ("reportId", id), ("back", failures)));
        page = await hub.TextAsync(failures);
        Assert.Contains("Отчёт удалён из центра", page);
        Assert.Contains("Показано отчётов: 0 ", page);
    }

    [Fact]
    public async Task JobsListShowsEachJobWithItsRunsAndFailures()
    {
        await hub.SeedAsync("Задания-клиент", "JOB-1", "Склад", failed: true, kind: ReportKind.BackupRun);

        var jobs = await hub.TextAsync("/Jobs");

        // The "sub" divs are removed first so that the row's cells sit next to each other. The
        // regex then requires the Склад row to have a bad badge, a number cell, a cell reading 10
        // and a "num bad" cell reading 1.
        Assert.Matches(">Склад</a></td>\\s*<td><span class=\"badge bad\">.*</td>\\s*<td class=\"num\">.*</td>\\s*<td class=\"num\">10</td>\\s*<td class=\"num bad\">1</td>",
            Regex.Replace(jobs, "<div class=\"sub\">[^<]*</div>", ""));
    }
}
