using System.Security.Cryptography;
using BackupManager.Core.Model;
using BackupManager.Infrastructure.Archive;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class EncryptedZipArchiveWriterTests
{
    [Fact]
    public async Task OpensOnlyWithItsPassword()
    {
        var folder = Directory.CreateTempSubdirectory("hub-zip-");
        try
        {
            var source = Path.Combine(folder.FullName, "hub.db");
            await File.WriteAllTextAsync(source, "база центра");
            var writer = new EncryptedZipArchiveWriter("верный пароль", NullLogger.Instance, 1 << 20);

            var result = await writer.WriteAsync(Files(new ScannedFile
            {
                FullPath = source, ArchivePath = "hub/hub.db", SizeBytes = new FileInfo(source).Length,
                LastWriteTimeUtc = File.GetLastWriteTimeUtc(source),
            }, new ScannedFile { FullPath = Path.Combine(folder.FullName, "gone"), ArchivePath = "hub/gone" }),
                Path.Combine(folder.FullName, "work"), CancellationToken.None);

            Assert.Equal(1, result.Metadata.FileCount);
            Assert.True(result.Metadata.Encrypted);
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(result.ArchivePath))), result.ChecksumSha256);
            Assert.Equal(new FileInfo(result.ArchivePath).Length, result.ArchiveSizeBytes);

            using (var wrong = new ZipFile(result.ArchivePath) { Password = "неверный" })
                Assert.ThrowsAny<Exception>(() => new StreamReader(wrong.GetInputStream(wrong.GetEntry("hub/hub.db"))).ReadToEnd());
            using (var none = new ZipFile(result.ArchivePath))
                Assert.ThrowsAny<Exception>(() => new StreamReader(none.GetInputStream(none.GetEntry("hub/hub.db"))).ReadToEnd());
            using var right = new ZipFile(result.ArchivePath) { Password = "верный пароль" };
            Assert.Equal("база центра", new StreamReader(right.GetInputStream(right.GetEntry("hub/hub.db"))).ReadToEnd());
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    private static async IAsyncEnumerable<ScannedFile> Files(params ScannedFile[] files)
    {
        foreach (var file in files) yield return file;
        await Task.CompletedTask;
    }
}
