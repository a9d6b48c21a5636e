/*
 * Runs FileSecretStore over a temporary folder: secrets are saved, read back by a fresh store over
 * the same paths, looked for as plain text in every file, and deleted. The folder is removed in
 * finally even when an assertion fails.
 */
using System.Text;
using BackupManager.Hub.Data;
using BackupManager.Infrastructure.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class FileSecretStoreTests
{
    [Fact]
    public async Task KeepsReportsAndDeletesSecretsWithoutPlainText()
    {
        var folder = Directory.CreateTempSubdirectory("hub-secrets-");
        try
        {
            var paths = new HubAppPaths(new HubPaths(folder.FullName));
            var store = new FileSecretStore(paths, NullLogger<FileSecretStore>.Instance);
            var ct = CancellationToken.None;

            Assert.Null(await store.GetAsync("hub.email.Main", ct));
            Assert.False(await store.ExistsAsync("hub.email.Main", ct));
            await store.SetAsync("hub.email.Main", "пароль-Secret42", ct);
            // The two ids differ only in case and stay separate secrets, so ids are compared
            // case-sensitively.
            await store.SetAsync("hub.email.main", "other", ct);

            Assert.True(await store.ExistsAsync("hub.email.Main", ct));
            // A second store instance reads the value, so it comes from disk and not from the
            // first store's memory.
            Assert.Equal("пароль-Secret42", await new FileSecretStore(paths, NullLogger<FileSecretStore>.Instance).GetAsync("hub.email.Main", ct));
            Assert.Equal("other", await store.GetAsync("hub.email.main", ct));
            // Each file is decoded both as UTF-8 and as UTF-16, since plain text stored in either
            // form would show up in one of them.
            foreach (var file in Directory.GetFiles(paths.SecretsDirectory))
            {
                var bytes = await File.ReadAllBytesAsync(file, ct);
                Assert.DoesNotContain("Secret42", Encoding.UTF8.GetString(bytes));
                Assert.DoesNotContain("Secret42", Encoding.Unicode.GetString(bytes));
            }
            if (!OperatingSystem.IsWindows())
            {
                // On Unix the store key file must be readable and writable by its owner only.
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(paths.StateDirectory, "store.key")));
            }

            await store.DeleteAsync("hub.email.Main", ct);
            // Deleting a secret that is already gone must not throw.
            await store.DeleteAsync("hub.email.Main", ct);
            Assert.False(await store.ExistsAsync("hub.email.Main", ct));
            Assert.Null(await store.GetAsync("hub.email.Main", ct));
            // Deleting one id leaves the id that differs only in case untouched.
            Assert.Equal("other", await store.GetAsync("hub.email.main", ct));
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }
}
