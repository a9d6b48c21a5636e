/*
 * Tests the Settings storage pages against folders made under the fixture Hub's data directory. It
 * covers the main storage's checks, one additional storage's lifecycle with its password secret,
 * self-backup archives, and signature switches together with a machine made from a passport
 * request. SaveMainAsync posts the main storage form, and ShownAsync posts a handler that answers
 * with the page itself. The fixture Hub is shared across the class, so each test saves the main
 * storage again before relying on it.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Services;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Hub.Tests;

/// <summary>Settings: the main storage, further storages, the Hub's own copy, signatures and machines.</summary>
[Collection("Program")]
public sealed class SettingsStorageTests(BrowsingHub hub) : IClassFixture<BrowsingHub>
{
    /// <summary>
    /// A six-character suffix from a new GUID keeps the folders of different tests and runs apart.
    /// </summary>
    private string NewFolder(string name) =>
        Directory.CreateDirectory(Path.Combine(hub.App.DataDirectory, name + "-" + Guid.NewGuid().ToString("N")[..6])).FullName;

    /// <summary>
    /// The root is fixed at "/", with search depth 1 and 26 silence hours; port 0 is passed for
    /// kinds that have no port.
    /// </summary>
    private Task<string> SaveMainAsync(string kind, string host, int port = 0, string user = "", string password = "") =>
        hub.PostAsync("/Settings", "/Settings?handler=Storage", ("kind", kind), ("host", host), ("port", port.ToString()),
            ("username", user), ("password", password), ("remoteRootPath", "/"), ("searchDepth", "1"), ("silenceHours", "26"));

    /// <summary>A handler that answers with the page itself (a check result), decoded.</summary>
    private async Task<string> ShownAsync(string page, string handler, params (string Name, string Value)[] fields)
    {
        var response = await HubApp.PostAsync(hub.Client, page, handler, fields);
        // Check handlers render their result in place, so a 200 is expected here rather than a
        // redirect.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task MainStorageTestShowsEveryStepAndAWrongPasswordInWords()
    {
        var store = NewFolder("main");
        await SaveMainAsync("NetworkShare", store);
        var passed = await ShownAsync("/Settings", "TestStorage");
        // A working share passes five steps, each marked "✓ ", and the check leaves a reports
        // folder behind.
        Assert.Equal(5, Regex.Matches(passed, "✓ ").Count);
        Assert.True(Directory.Exists(Path.Combine(store, "reports")));

        // A WebDAV server that refuses every login.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var refusing = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        refusing.Start();
        // The loop answers every request with 401 while the listener is listening, so every login
        // attempt fails.
        _ = Task.Run(async () =>
        {
            while (refusing.IsListening)
            {
                var context = await refusing.GetContextAsync();
                context.Response.StatusCode = 401;
                context.Response.Close();
            }
        });
        await SaveMainAsync("WebDav", "http://127.0.0.1", port, "hub", "wrong");
        Assert.Contains("✗ Подключение и вход — сервер не принял имя пользователя или пароль",
            await ShownAsync("/Settings", "TestStorage"));
        // WebDAV over plain http has no certificate, so the trust handler explains which kinds
        // have one.
        Assert.Contains("Сертификат есть только у FTPS и WebDAV по https", await ShownAsync("/Settings", "TrustCertificate"));
    }

    [Fact]
    public async Task AdditionalStorageIsAddedTestedEditedAndRemovedAndTheDirectCodeRenewed()
    {
        var store = NewFolder("extra");
        // An empty id creates a new storage; the redirect it returns carries "edit=" followed by
        // the new hex id.
        var opened = await hub.PostAsync("/Settings/Storages?edit=new", "/Settings/Storages?handler=Save", ("id", ""),
            ("name", "Склад"), ("kind", "SmbNetworkShare"), ("host", store), ("port", "0"), ("password", "pw-1"),
            ("remoteRootPath", "/"), ("searchDepth", "1"));
        var id = Regex.Match(opened, "edit=([0-9a-f]+)").Groups[1].Value;
        Assert.Contains("«Склад»: Подключение работает", await ShownAsync("/Settings/Storages", "Test", ("id", id)));

        // This save sends no password, yet the assert below still finds "pw-1", so a missing
        // password keeps the saved one.
        await hub.PostAsync("/Settings/Storages", "/Settings/Storages?handler=Save", ("id", id), ("name", "Склад-2"),
            ("kind", "SmbNetworkShare"), ("host", store), ("remoteRootPath", "/"), ("searchDepth", "1"));
        Assert.Contains("<td class=\"name\">Склад-2</td>", await hub.TextAsync("/Settings/Storages"));
        var secrets = hub.App.Services.GetRequiredService<ISecretStore>();
        // The password is kept in ISecretStore under a key built from the storage id.
        Assert.Equal("pw-1", await secrets.GetAsync(HubStorageSettings.PasswordSecretFor(id), default));

        await hub.PostAsync("/Settings/Storages", "/Settings/Storages?handler=Delete", ("id", id));
        Assert.DoesNotContain("Склад-2</td>", await hub.TextAsync("/Settings/Storages"));
        // Deleting the storage also removes its secret.
        Assert.False(await secrets.ExistsAsync(HubStorageSettings.PasswordSecretFor(id), default));

        // The direct code is read from a data-copy attribute made of capitals, digits and hyphens.
        string Code(string page) => Regex.Match(page, "data-copy=\"([A-Z0-9-]+)\"").Groups[1].Value;
        var before = Code(await hub.TextAsync("/Settings/Storages"));
        await hub.PostAsync("/Settings/Storages", "/Settings/Storages?handler=RenewCode");
        Assert.NotEqual(before, Code(await hub.TextAsync("/Settings/Storages")));
        // Port 8080 is refused as the direct port because the Hub's sign-in entry already uses it.
        Assert.Contains("уже занят входом в центр", await hub.TextAsync(
            await hub.PostAsync("/Settings/Storages", "/Settings/Storages?handler=DirectPort", ("directPort", "8080"))));
    }

    [Fact]
    public async Task SelfBackupArchivesTheHubsDataUnderItsPasswordAndThenAddsAnIncremental()
    {
        var store = NewFolder("self");
        await SaveMainAsync("NetworkShare", store);
        await hub.PostAsync("/Settings", "/Settings?handler=SelfBackup", ("enabled", "true"), ("day", "1"), ("time", "02:00"),
            ("incrementalCount", "2"), ("keepChains", "2"), ("remoteFolderName", "hub-backups"), ("archivePassword", "archive-pass-1"));

        // The full run is started on demand; its page reports the kind and at least one file.
        var full = await ShownAsync("/Settings", "RunFullSelfBackup");
        Assert.Contains("Вид: полная", full);
        Assert.Matches("Файлов: [1-9]", full);
        // Exactly one "_full.zip" archive must be in the chosen folder, with a .meta.json file
        // beside it.
        var archive = Assert.Single(Directory.GetFiles(Path.Combine(store, "hub-backups"), "*_full.zip"));
        Assert.True(File.Exists(archive + ".meta.json"));
        using (var zip = new ZipFile(archive) { Password = "archive-pass-1" })
        {
            var names = zip.Cast<ZipEntry>().Select(e => e.Name).ToList();
            // The archive must hold at least the database, the config, the CA's pfx and
            // restore-secrets.json, and the last must include an entry named hub.ca.password.
            Assert.Subset(names.ToHashSet(), new HashSet<string> { "hub/hub.db", "hub/config/hub.json", "hub/certs/ca.pfx", "hub/restore-secrets.json" });
            Assert.Contains("hub.ca.password", new StreamReader(zip.GetInputStream(zip.GetEntry("hub/restore-secrets.json"))).ReadToEnd());
        }
        // Reading an entry with a different password must throw, which shows that the entries are
        // encrypted.
        using (var wrong = new ZipFile(archive) { Password = "archive-pass-2" })
            Assert.ThrowsAny<Exception>(() => new StreamReader(wrong.GetInputStream(wrong.GetEntry("hub/hub.db"))).ReadToEnd());

        // The run after a full one is the first incremental.
        Assert.Contains("Вид: добавочная №1", await ShownAsync("/Settings", "RunSelfBackup"));
    }

    /// <summary>A machine exists once a passport request was taken: the collector's round behind the licence check.</summary>
    [Fact]
    public async Task APassportRequestMakesAMachineThatCanBeAllowedReissueAndForgotten()
    {
        (string, string)[] Switches(bool require) => [("issuePassports", "true"), ("requireSignature", require ? "true" : "false")];
        // Requiring signatures is refused while no machine is known.
        Assert.Contains("Требовать подпись пока нельзя",
            await hub.TextAsync(await hub.PostAsync("/Settings", "/Settings?handler=Signatures", Switches(true))));

        var store = NewFolder("sign");
        await SaveMainAsync("NetworkShare", store);
        var reports = Directory.CreateDirectory(Path.Combine(store, "reports")).FullName;
        // A fresh RSA key plays the machine's key. The request is signed over
        // CanonicalSignature.Canonical of the unsigned request, and the signature is then added
        // with a with-expression.
        using var key = RSA.Create(2048);
        var request = new ClientIdentityRequest
        {
            ClientName = "Подписи", MachineName = "SIGN-PC", PublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
        };
        request = request with
        {
            Signature = Convert.ToBase64String(key.SignData(CanonicalSignature.Canonical(request), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        };
        // The request file is named after the lowercased machine name in the reports folder.
        await File.WriteAllTextAsync(Path.Combine(reports, "sign-pc.request.json"), BackupJson.Serialize(request));

        var services = hub.App.Services;
        var settings = await services.GetRequiredService<HubSettingsRepository>().GetAsync();
        await using (var provider = await services.GetRequiredService<IStorageProviderFactory>().CreateAsync(settings.Storage.ToTarget(), default))
        {
            // CollectFolderAsync is private, so reflection calls it for the main storage's
            // /reports folder and skips the licence check that stops Collect. The argument array
            // must match its parameter list exactly, or Invoke throws.
            var collectFolder = typeof(ReportCollector).GetMethod("CollectFolderAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            await (Task<(int, int)>)collectFolder.Invoke(services.GetRequiredService<ReportCollector>(),
                [provider, "main", "/reports", settings, null, null, null, CancellationToken.None])!;
        }
        // Taking the request writes one identity file and one machine record.
        Assert.Single(Directory.GetFiles(reports, "*.identity.json"));
        var machine = Assert.Single(await hub.Repository.GetMachinesAsync(default));
        Assert.Contains("<td class=\"name\">SIGN-PC</td>", await hub.TextAsync("/Settings"));

        var keys = new[] { ("clientKey", machine.ClientKey), ("machineKey", machine.MachineKey) };
        Assert.Contains("разрешён перевыпуск", await hub.TextAsync(await hub.PostAsync("/Settings", "/Settings?handler=AllowReissue", keys)));
        // Now that a machine exists, requiring signatures is accepted.
        Assert.Contains("Подпись отчётов теперь обязательна",
            await hub.TextAsync(await hub.PostAsync("/Settings", "/Settings?handler=Signatures", Switches(true))));

        // Forgetting the machine deletes its identity file and its record.
        Assert.Contains("файлов паспорта удалено: 1",
            await hub.TextAsync(await hub.PostAsync("/Settings", "/Settings?handler=ForgetMachine", keys)));
        Assert.Empty(Directory.GetFiles(reports, "*.identity.json"));
        Assert.Empty(await hub.Repository.GetMachinesAsync(default));
        // Turns the requirement off again so later tests on the shared fixture are not held to it.
        await hub.PostAsync("/Settings", "/Settings?handler=Signatures", Switches(false));
    }
}
