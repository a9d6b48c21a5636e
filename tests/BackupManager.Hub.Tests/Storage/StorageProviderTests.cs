/*
 * Runs storage providers from StorageProviderFactory through one shared sequence: create a folder,
 * upload, list, rename over an existing file, download and delete. A local folder runs it in every
 * test run. FTP, SFTP and WebDAV are pointed at a port that was just freed, to check that a
 * refused connection comes back as one failed step with words, not as an exception. SFTP runs the
 * full sequence, with host-key pinning and a wrong password, only when an environment variable
 * names a server. The secret store used here answers every id with one given password.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Storage;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class StorageProviderTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    [Fact]
    public async Task LocalFolderListsUploadsRenamesAndDeletes()
    {
        var folder = Directory.CreateTempSubdirectory("hub-storage-");
        try
        {
            await using var provider = await Factory().CreateAsync(new StorageTarget
            {
                Kind = StorageKind.LocalDirectory, Host = folder.FullName, PasswordSecretId = "none",
            }, Ct);
            await ExerciseAsync(provider, "/backups");
            // The provider path /backups/machine/x.bin lands at backups/machine/x.bin under the
            // folder, so provider paths are relative to Host.
            Assert.True(File.Exists(Path.Combine(folder.FullName, "backups", "machine", "x.bin")));
        }
        finally
        {
            folder.Delete(true);
        }
    }

    [Fact]
    public async Task ClosedPortAndMissingFolderGiveFailedStepsNotExceptions()
    {
        // Binding port 0 lets the system pick a free port. Stopping the listener leaves that port
        // closed, so connecting to it is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // Each of the three kinds must report the refusal in its single connect-and-sign-in step,
        // with a summary that starts as a failed check.
        foreach (var kind in new[] { StorageKind.Ftp, StorageKind.Sftp, StorageKind.WebDav })
        {
            await using var provider = await Factory().CreateAsync(new StorageTarget
            {
                Kind = kind, Host = "127.0.0.1", Port = port, Username = "hub", PasswordSecretId = "pw",
            }, Ct);
            var result = await provider.TestConnectionAsync("/reports", Ct);
            var step = Assert.Single(result.Steps);
            Assert.False(step.Success);
            Assert.Equal("Подключение и вход", step.Name);
            Assert.Contains("не принимает подключения", step.Details);
            Assert.StartsWith("Проверка не пройдена", result.Summary);
        }

        // A path that includes a new Guid does not exist, and its one step has to say so in its
        // details.
        await using var missing = await Factory().CreateAsync(new StorageTarget
        {
            Kind = StorageKind.LocalDirectory, Host = Path.Combine(Path.GetTempPath(), "hub-no-such-" + Guid.NewGuid()),
        }, Ct);
        Assert.Contains("нет", Assert.Single((await missing.TestConnectionAsync("/reports", Ct)).Steps).Details);
    }

    /// <summary>
    /// SFTP against a server on 127.0.0.1 (<c>.ci/run</c> starts <c>rclone serve sftp</c>): the probe reads the
    /// host key, a pinned key passes every step, a wrong password fails in words.
    /// </summary>
    [SftpServerFact]
    public async Task SftpServerPinsKeyAndRefusesWrongPassword()
    {
        // The server comes from the environment variable, parsed by Server below.
        var (host, port, user, password) = SftpServerFactAttribute.Server();
        var target = new StorageTarget { Kind = StorageKind.Sftp, Host = host, Port = port, Username = user, PasswordSecretId = "pw" };

        Assert.True(StorageCertificateProbe.HasServerIdentity(target));
        // The probe gets the host key even with a wrong password, since the key is read before
        // sign-in succeeds, and the thumbprint comes in SHA256: form.
        var key = await StorageCertificateProbe.ProbeAsync(target, "wrong", NullLogger.Instance, Ct);
        Assert.StartsWith("SHA256:", key!.Thumbprint);

        // Without a pinned fingerprint, the first step fails with a message that the key is not
        // remembered.
        await using (var unpinned = await Factory(password).CreateAsync(target, Ct))
            Assert.Contains("не запомнен", (await unpinned.TestConnectionAsync("/", Ct)).Steps[0].Details);

        // Pinning copies the target with the probed thumbprint. With that, a wrong password fails
        // in one step with a plain message.
        var pinned = target with { SshHostKeyFingerprint = key.Thumbprint };
        await using (var wrong = await Factory("wrong-password").CreateAsync(pinned, Ct))
        {
            var step = Assert.Single((await wrong.TestConnectionAsync("/", Ct)).Steps);
            Assert.Equal("сервер не принял имя пользователя или пароль", step.Details);
        }

        await using var provider = await Factory(password).CreateAsync(pinned, Ct);
        // A fresh root on each run keeps runs on a shared server apart.
        var root = "/hub-test-" + Guid.NewGuid().ToString("N");
        // Testing a path that doesn't exist yet still gives five successful steps.
        var test = await provider.TestConnectionAsync(root + "-probe", Ct);
        Assert.Equal(5, test.Steps.Count(step => step.Success));
        await ExerciseAsync(provider, root);
    }

    /// <summary>Upload, list, info, replace by rename, download and delete under <paramref name="root"/>.</summary>
    private static async Task ExerciseAsync(IStorageProvider provider, string root)
    {
        var reports = root + "/reports";
        // Before the folder exists, DirectoryExistsAsync is false and ListFilesAsync returns an
        // empty list rather than throwing.
        Assert.False(await provider.DirectoryExistsAsync(reports, Ct));
        Assert.Empty(await provider.ListFilesAsync(reports, Ct));
        await provider.EnsureDirectoryAsync(reports, Ct);
        Assert.True(await provider.DirectoryExistsAsync(reports, Ct));

        await UploadAsync(provider, reports + "/a.report.json", "первый");
        await UploadAsync(provider, reports + "/b.report.json", "old");
        // Nothing created root/machine beforehand, so the upload has to make its folder itself.
        await UploadAsync(provider, root + "/machine/x.bin", "x");
        // ListDirectoriesAsync returns full paths, not bare names.
        Assert.Equal([root + "/machine", reports], (await provider.ListDirectoriesAsync(root, Ct)).Order());

        var files = (await provider.ListFilesAsync(reports, Ct)).OrderBy(f => f.Name).ToList();
        Assert.Equal(["a.report.json", "b.report.json"], files.Select(f => f.Name));
        Assert.Equal(reports + "/a.report.json", files[0].FullPath);
        // SizeBytes is the UTF-8 byte count, not the character count: the six Cyrillic letters
        // take 12 bytes.
        Assert.Equal(Encoding.UTF8.GetByteCount("первый"), files[0].SizeBytes);

        // Rename replaces the target, as the upload under a temporary name expects.
        await provider.RenameAsync(files[0].FullPath, reports + "/b.report.json", Ct);
        // After the rename a is gone and b has a's size, so a's content replaced b.
        Assert.Null(await provider.GetFileInfoAsync(files[0].FullPath, Ct));
        var info = await provider.GetFileInfoAsync(reports + "/b.report.json", Ct);
        Assert.Equal(files[0].SizeBytes, info!.SizeBytes);
        Assert.NotNull(info.ModifiedUtc);

        using var copy = new MemoryStream();
        await provider.DownloadAsync(info.FullPath, copy, null, Ct);
        // The download must give back a's text, not b's old one.
        Assert.Equal("первый", Encoding.UTF8.GetString(copy.ToArray()));

        await provider.DeleteFileAsync(info.FullPath, Ct);
        // Deleting an already deleted file must not throw.
        await provider.DeleteFileAsync(info.FullPath, Ct);
        Assert.Empty(await provider.ListFilesAsync(reports, Ct));
    }

    private static async Task UploadAsync(IStorageProvider provider, string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        using var stream = new MemoryStream(bytes);
        await provider.UploadAsync(stream, path, bytes.Length, null, Ct);
    }

    private static StorageProviderFactory Factory(string password = "") =>
        new(new OneSecret(password), new WindowsNetworkShareConnector(), NullLoggerFactory.Instance);

    /// <summary>
    /// Every id gives the same value and ExistsAsync always answers true, so any PasswordSecretId
    /// resolves; writes and deletes are dropped.
    /// </summary>
    private sealed class OneSecret(string value) : ISecretStore
    {
        public Task<string?> GetAsync(string secretId, CancellationToken cancellationToken) => Task.FromResult<string?>(value);
        public Task SetAsync(string secretId, string value, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task DeleteAsync(string secretId, CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<bool> ExistsAsync(string secretId, CancellationToken cancellationToken) => Task.FromResult(true);
    }
}

/// <summary>Runs when MIBETRO_TEST_SFTP names a server as user:password@host:port.</summary>
public sealed class SftpServerFactAttribute : FactAttribute
{
    private const string Variable = "MIBETRO_TEST_SFTP";

    public SftpServerFactAttribute()
    {
        // Setting Skip in the constructor makes xUnit report the test as skipped instead of
        // running it.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Variable)))
        {
            Skip = $"{Variable} is not set: no SFTP server on 127.0.0.1 (.ci/run starts one with rclone serve sftp)";
        }
    }

    public static (string Host, int Port, string User, string Password) Server()
    {
        var value = Environment.GetEnvironmentVariable(Variable)!;
        // The value is split at the last @ and then at the last colon of the address part, while
        // the user part ends at the first colon. So u:p@h:22 gives host h, port 22, user u and
        // password p, and the password may itself contain @ or colons.
        var at = value.LastIndexOf('@');
        var (account, address) = (value[..at], value[(at + 1)..]);
        var colon = address.LastIndexOf(':');
        return (address[..colon], int.Parse(address[(colon + 1)..]), account[..account.IndexOf(':')], account[(account.IndexOf(':') + 1)..]);
    }
}
