namespace BackupManager.Core.Licensing;

/// <summary>Where a right to work comes from.</summary>
public enum LicenseSource
{
    /// <summary>A key entered in the center for its center code.</summary>
    CenterKey = 1,
    /// <summary>The same value under the name the status page uses.</summary>
    Commercial = CenterKey,
}
