/*
 * Follows a managed job from the pages to the machine's storage folder. A template is made,
 * applied to a machine, the machine set to managed, and the template deleted while the job stays.
 * The publisher then writes a jobs file beside the machine's identity file, signed by the Hub's
 * authority certificate and with its passwords sealed to the machine's public key, which the test
 * opens as the machine would. It ends by checking that editing sources keeps archive folders and
 * that an oversized reply file is not read.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Security;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Hub.Tests;

/// <summary>
/// Managed jobs through the pages: a template made, applied to a computer, managed on, the
/// template removed; then the machine's signed, sealed jobs file as the collector's licensed round
/// would publish it (the test begins behind the licence check, at the publisher).
/// </summary>
[Collection("Program")]
public sealed class ManagedJobsPageTests
{
    [Fact]
    public async Task ATemplateAppliedToAManagedComputerIsPublishedSignedWithItsPasswordsSealedToTheMachine()
    {
        var hub = HubApp.Shared;
        var (client, _) = await hub.SignedInAsync();
        // A computer exists once its passport request was taken: the row that leaves behind.
        using var machineKey = RSA.Create(2048);
        var publicKey = Convert.ToBase64String(machineKey.ExportSubjectPublicKeyInfo());
        // A random suffix keeps the name unique on the shared Hub, whose database other tests also
        // fill.
        var name = "PC-Q4-" + Guid.NewGuid().ToString("N")[..6];
        await hub.Services.GetRequiredService<HubRepository>().SaveMachineAsync("Ромашка", name, publicKey,
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1), "1.0", CancellationToken.None);
        // Machine pages and forms address the machine by an id derived from its public key.
        var machine = HubJobRepository.MachineIdFor(publicKey);

        // Encrypt with an archive password plus the storage password give the two secrets that are
        // sealed later.
        await HubApp.PostAsync(client, "/Settings/JobEdit?template=new", null, ("Form.Name", name + " шаблон"),
            ("Form.Enabled", "true"), ("Form.Sources", @"C:\Data"), ("Form.StorageKind", "Ftp"), ("Form.Host", "10.0.0.5"),
            ("Form.Port", "21"), ("Form.Username", "u"), ("Form.Password", "storage-pw"), ("Form.RemoteRootPath", "/backups"),
            ("Form.Schedule", "daily"), ("Form.Times", "03:00"), ("Form.KeepLastCount", "7"),
            ("Form.Encrypt", "true"), ("Form.ArchivePassword", "archive-pw"));
        var jobs = hub.Services.GetRequiredService<HubJobService>();
        var template = (await jobs.GetTemplatesAsync(CancellationToken.None)).Single(t => t.Name == name + " шаблон");

        // Apply creates a job for the machine from the template, and the templates page then
        // reports it by machine name.
        await HubApp.PostAsync(client, "/Settings/JobTemplates", "Apply", ("template", template.Id.ToString()), ("machines", machine));
        Assert.Contains("Задание заведено: " + name, WebUtility.HtmlDecode(await client.GetStringAsync("/Settings/JobTemplates")));
        var page = "/Settings/MachineJobs?machine=" + machine;
        await HubApp.PostAsync(client, page, "Managed", ("machine", machine), ("managed", "true"));
        // Deleting the template after it was applied leaves the machine's job in place, still
        // shown under the template's name.
        await HubApp.PostAsync(client, "/Settings/JobTemplates", "Delete", ("template", template.Id.ToString()));
        var machinePage = WebUtility.HtmlDecode(await client.GetStringAsync(page));
        Assert.Contains("Перестать вести задания из центра", machinePage);
        Assert.Contains(name + " шаблон", machinePage);
        Assert.DoesNotContain(template.Id.ToString(), await client.GetStringAsync("/Settings/JobTemplates"));

        // The machine's folder holds its passport; the jobs file goes beside it.
        var root = Directory.CreateTempSubdirectory("hub-jobs-").FullName;
        // The jobs file is written beside this identity file, under the same name with
        // .identity.json replaced by .jobs.json; the identity file's content is not read for this.
        var identity = ClientIdentity.FileNameFor(name, publicKey, ".identity.json");
        await File.WriteAllTextAsync(Path.Combine(root, identity), "{}");
        await using var provider = await hub.Services.GetRequiredService<IStorageProviderFactory>().CreateAsync(
            new StorageTarget { Kind = StorageKind.LocalDirectory, Host = root }, CancellationToken.None);
        var publisher = hub.Services.GetRequiredService<ManagedJobsPublisher>();
        // One round from BeginAsync is passed to both PublishAsync and ReadStatesAsync.
        var round = await publisher.BeginAsync(CancellationToken.None);
        await publisher.PublishAsync(provider, "test", "/", await provider.ListFilesAsync("/", CancellationToken.None), round, CancellationToken.None);

        var file = BackupJson.Deserialize<ManagedJobsFile>(
            await File.ReadAllTextAsync(Path.Combine(root, identity.Replace(".identity.json", ".jobs.json"))))!;
        // The published folder also holds hub-ca.crt, the authority certificate whose public key
        // checks the signature over the payload's exact UTF-8 bytes.
        using var authority = X509CertificateLoader.LoadCertificate(await File.ReadAllBytesAsync(Path.Combine(root, "hub-ca.crt")));
        using var caKey = authority.GetRSAPublicKey()!;
        Assert.True(caKey.VerifyData(Encoding.UTF8.GetBytes(file.Payload), Convert.FromBase64String(file.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var payload = BackupJson.Deserialize<ManagedJobsPayload>(file.Payload)!;
        var job = Assert.Single(payload.Jobs);
        // The published job has an id of its own, not the template's.
        Assert.NotEqual(template.Id, job.Id);
        // The payload names the machine key it is meant for by its key tag.
        Assert.Equal(ClientIdentity.KeyTag(publicKey), payload.MachineKeyTag);
        // Every sealed secret is opened with the machine's private key, keyed by SecretId for the
        // lookups below.
        var opened = payload.Secrets.ToDictionary(s => s.SecretId, s => Open(machineKey, s, payload.MachineKeyTag));
        Assert.Equal("storage-pw", opened[job.Storage.PasswordSecretId!]);
        Assert.Equal("archive-pw", opened[job.ArchivePasswordSecretId!]);

        // A source line added above the known one leaves the known path its archive subfolder.
        var form = HubJobForm.From(job);
        // The new source goes on the first line, ahead of the known path.
        form.Sources = @"D:\New" + "\n" + form.Sources;
        var (edited, error) = form.Apply(job);
        Assert.Null(error);
        // C:\Data keeps the ArchiveRoot it had before, so adding a line above it does not move its
        // archive.
        Assert.Equal(job.Sources.Single().ArchiveRoot, edited!.Sources.Single(s => s.Path == @"C:\Data").ArchiveRoot);

        // The machine's signed reply, listed smaller than it is served and larger than the limit, is not read.
        var state = BackupJson.Serialize(new MachineJobsState { Status = "applied", MachineKeyTag = payload.MachineKeyTag, ReportedAtUtc = DateTimeOffset.UtcNow });
        var reply = BackupJson.Serialize(new MachineJobsStateFile { Payload = state,
            Signature = Convert.ToBase64String(machineKey.SignData(Encoding.UTF8.GetBytes(state), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        var stateName = identity.Replace(".identity.json", ".jobs-state.json");
        // The served file is padded with spaces past MaxStateBytes, while the listing passed below
        // claims only the reply's own length.
        await File.WriteAllTextAsync(Path.Combine(root, stateName), reply + new string(' ', (int)ManagedJobsPublisher.MaxStateBytes));
        await publisher.ReadStatesAsync(provider, "test", [new RemoteFileInfo { Name = stateName, FullPath = "/" + stateName, SizeBytes = reply.Length }],
            round, HubSettings.Default, CancellationToken.None);
        // No state is stored for the machine, so the reply was not accepted even though its
        // signature is valid.
        Assert.Null((await hub.Services.GetRequiredService<HubJobRepository>().GetMachineAsync(machine, CancellationToken.None))!.StateJson);
        Directory.Delete(root, true);
    }

    /// <summary>What the machine does with a sealed password: RSA-OAEP unwraps the AES key, AES-GCM opens the text.</summary>
    private static string Open(RSA machineKey, ManagedSecret secret, string keyTag)
    {
        // The box holds the RSA-wrapped AES key, then a 12-byte nonce, a 16-byte tag and the
        // ciphertext.
        var box = Convert.FromBase64String(secret.Sealed);
        // The wrapped key fills one RSA block: a 2048-bit key gives 256 bytes.
        var wrapped = machineKey.KeySize / 8;
        var key = machineKey.Decrypt(box[..wrapped], RSAEncryptionPadding.OaepSHA256);
        // The ciphertext starts after the wrapped key, nonce and tag; for a 2048-bit key that is
        // byte 256 + 12 + 16 = 284.
        var cipher = box[(wrapped + 28)..];
        var plain = new byte[cipher.Length];
        // Tag size 16 must match the 16 tag bytes stored in the box.
        using var aes = new AesGcm(key, 16);
        // The associated data from MachineSecretBox.Context binds the text to its secret id and
        // key tag, so a wrong id or tag makes Decrypt throw.
        aes.Decrypt(box[wrapped..(wrapped + 12)], cipher, box[(wrapped + 12)..(wrapped + 28)], plain,
            Encoding.UTF8.GetBytes(MachineSecretBox.Context(secret.SecretId, keyTag)));
        return Encoding.UTF8.GetString(plain);
    }
}
