using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Archive;

/// <summary>ZIP archive whose entries are AES-256 encrypted with a password; without it the archive does not open.</summary>
public sealed class EncryptedZipArchiveWriter(string password, ILogger logger, int bufferSize)
    : ZipArchiveWriter(password, logger, bufferSize);
