/*
 * Streams a sequence of scanned files into one ZIP file in the work folder, then reads the
 * finished file back to hash it. WriteAsync opens each source file, copies it through one shared
 * buffer into its entry, and counts files and bytes. The result and its Metadata repeat the same
 * path, sizes and checksum. The public constructor writes plain entries, while the protected one,
 * used by the encrypting subclass, sets a password that turns on AES-256 for every entry.
 */
using System.Security.Cryptography;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Archive;

/// <summary>Writes the files into one ZIP archive in the work folder and describes it (sizes, SHA-256).</summary>
public class ZipArchiveWriter : IArchiveWriter
{
    /// <summary>
    /// Null means plain entries; the one null check sets the stream password, each entry's key size
    /// and Metadata.Encrypted.
    /// </summary>
    private readonly string? _password;
    private readonly ILogger _logger;
    private readonly int _bufferSize;

    public ZipArchiveWriter(ILogger<ZipArchiveWriter> logger, int bufferSize)
        : this(null, logger, bufferSize)
    {
    }

    /// <param name="password">With a password every entry is AES-256 encrypted.</param>
    private protected ZipArchiveWriter(string? password, ILogger logger, int bufferSize)
    {
        _password = password;
        _logger = logger;
        // Sizes below 4096, including 0 or negative, become 4096; the same size serves the output,
        // ZIP and input streams and the copy buffer.
        _bufferSize = Math.Max(4096, bufferSize);
    }

    /// <summary>A file that vanished after it was listed is left out with a warning; any other read error fails the archive.</summary>
    public async Task<ArchiveCreationResult> WriteAsync(
        IAsyncEnumerable<ScannedFile> files, string workDirectory, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(workDirectory);
        var createdAt = DateTimeOffset.UtcNow;
        var machine = Environment.MachineName;
        // The name is the sanitised machine name plus the UTC creation time to the second, and
        // FileMode.Create replaces any file that already has that name.
        var path = Path.Combine(workDirectory, $"{ArchiveNaming.SanitizeJobName(machine)}_{createdAt:yyyyMMdd_HHmmss}.zip");
        long fileCount = 0, originalBytes = 0;
        var buffer = new byte[_bufferSize];

        await using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, _bufferSize))
        using (var zip = new ZipOutputStream(output, _bufferSize) { IsStreamOwner = false })
        {
            if (_password is not null)
            {
                zip.Password = _password;
            }
            await foreach (var file in files.WithCancellation(cancellationToken))
            {
                FileStream input;
                try
                {
                    // Sharing ReadWrite and Delete lets a file be read while other processes still
                    // write to it or remove it.
                    input = new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, _bufferSize);
                }
                catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
                {
                    // Only a missing file or folder is skipped; access and other IO errors
                    // propagate and fail the whole WriteAsync.
                    _logger.LogWarning("Файл {Path} пропал до упаковки и в архив не вошёл", file.FullPath);
                    continue;
                }
                await using (input)
                {
                    // ZIP stores a local DOS time without a zone, so the UTC write time is marked
                    // UTC and converted to local before it is stored.
                    var entry = new ZipEntry(ZipEntry.CleanName(file.ArchivePath))
                    {
                        DateTime = DateTime.SpecifyKind(file.LastWriteTimeUtc, DateTimeKind.Utc).ToLocalTime(),
                    };
                    if (_password is not null)
                    {
                        // With a password but no AES key size, the library would use its
                        // traditional ZIP encryption for the entry.
                        entry.AESKeySize = 256;
                    }
                    zip.PutNextEntry(entry);
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                    {
                        zip.Write(buffer, 0, read);
                        // Bytes actually read are counted, not the listed SizeBytes, so a file
                        // that changed size after listing is counted as read.
                        originalBytes += read;
                    }
                    zip.CloseEntry();
                    fileCount++;
                }
            }
            // Finish writes the central directory; the hash below is taken only after both streams
            // are closed, so it covers the complete file.
            zip.Finish();
        }

        string checksum;
        await using (var written = File.OpenRead(path))
            checksum = Convert.ToHexStringLower(await SHA256.HashDataAsync(written, cancellationToken));
        var size = new FileInfo(path).Length;
        _logger.LogInformation("Архив {Path}: файлов {Count}, {Original} байт → {Size} байт", path, fileCount, originalBytes, size);
        return new ArchiveCreationResult
        {
            ArchivePath = path,
            MachineName = machine,
            OriginalSizeBytes = originalBytes,
            ArchiveSizeBytes = size,
            ChecksumSha256 = checksum,
            Metadata = new ArchiveMetadata
            {
                MachineName = machine,
                CreatedAtUtc = createdAt,
                FileCount = fileCount,
                OriginalSizeBytes = originalBytes,
                ArchiveSizeBytes = size,
                ChecksumSha256 = checksum,
                Encrypted = _password is not null,
            },
        };
    }
}
