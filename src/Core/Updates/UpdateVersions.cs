namespace BackupManager.Core.Updates;

/// <summary>How versions are shown.</summary>
public static class UpdateVersions
{
    /// <summary>"2.4.1" (a zero fourth part is left out); a dash when unknown.</summary>
    public static string Format(Version? version) => version switch
    {
        null => "—",
        { Build: < 0 } => version.ToString(2),
        { Revision: <= 0 } => version.ToString(3),
        _ => version.ToString(),
    };
}
