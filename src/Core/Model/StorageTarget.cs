/*
 * Holds the connection settings of one storage as an immutable record and turns them into one line
 * of display text. Describe picks the layout by Kind, and Name supplies the protocol label for the
 * kinds that fall to the generic layout.
 */
namespace BackupManager.Core.Model;

/// <summary>Connection parameters of one storage; the password is referenced by secret id.</summary>
public sealed record StorageTarget
{
    public StorageKind Kind { get; init; }
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; }
    public string Username { get; init; } = string.Empty;
    public string? PasswordSecretId { get; init; }
    public string RemoteRootPath { get; init; } = "/";
    public bool UsePassiveMode { get; init; } = true;
    /// <summary>Pinned SHA-256 thumbprint of the server's TLS certificate.</summary>
    public string? TlsCertificateThumbprint { get; init; }
    public bool TrustAnyCertificate { get; init; }
    /// <summary>Pinned SSH host key fingerprint ("SHA256:…").</summary>
    public string? SshHostKeyFingerprint { get; init; }
    public string? S3Bucket { get; init; }
    public string S3Region { get; init; } = "ru-central1";
    public int S3ObjectLockDays { get; init; }

    /// <summary>Human text of the target, e.g. "SFTP backup@nas:22 /backups".</summary>
    public string Describe()
    {
        // A blank root counts as "/" so the SMB, S3 and generic layouts can drop or print it,
        // while the LocalDirectory branch prints RemoteRootPath exactly as stored.
        var root = string.IsNullOrWhiteSpace(RemoteRootPath) ? "/" : RemoteRootPath;
        // Traced: Sftp, user "backup", host "nas", port 22, root "/backups" gives "SFTP
        // backup@nas:22 /backups"; with no user and port 0 it gives "SFTP nas /backups"; SMB host
        // "srv" with root "/share/x" gives "SMB \\srv\share\x".
        return Kind switch
        {
            StorageKind.LocalDirectory => $"Папка {RemoteRootPath}",
            StorageKind.HubDirect => "Приём напрямую в центр",
            StorageKind.SmbNetworkShare => $"SMB \\\\{Host}{(root == "/" ? string.Empty : root.Replace('/', '\\'))}",
            StorageKind.S3 => $"S3 {Host}, бакет {S3Bucket}{(root == "/" ? string.Empty : " " + root)}",
            _ => $"{Name(Kind)} {(string.IsNullOrEmpty(Username) ? string.Empty : Username + "@")}{Host}{(Port > 0 ? ":" + Port : string.Empty)} {root}",
        };
    }

    /// <summary>
    /// Ftps is the same value as FtpsExplicit, so both print "FTPS"; any value not listed falls
    /// back to kind.ToString().
    /// </summary>
    private static string Name(StorageKind kind) => kind switch
    {
        StorageKind.Ftp => "FTP",
        StorageKind.FtpsExplicit => "FTPS",
        StorageKind.Sftp => "SFTP",
        StorageKind.WebDav => "WebDAV",
        _ => kind.ToString(),
    };
}
