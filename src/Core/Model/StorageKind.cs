namespace BackupManager.Core.Model;

/// <summary>
/// Connection protocol of a storage. Files spell some kinds several ways; the shorter spellings are
/// equal to the fullest one, so every spelling names the same kind.
/// </summary>
public enum StorageKind
{
    /// <summary>A folder on a local disk or a mounted share of the machine.</summary>
    LocalDirectory = 0,
    Ftp = 1,
    /// <summary>FTP with explicit TLS (AUTH TLS).</summary>
    FtpsExplicit = 2,
    Ftps = FtpsExplicit,
    Sftp = 3,
    WebDav = 4,
    S3 = 5,
    /// <summary>An SMB network share opened with its own credentials.</summary>
    SmbNetworkShare = 6,
    Smb = SmbNetworkShare,
    NetworkShare = SmbNetworkShare,
    /// <summary>The Hub's own inbox for direct delivery over the local network.</summary>
    HubDirect = 7,
}
