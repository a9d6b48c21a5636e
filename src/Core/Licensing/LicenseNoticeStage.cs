namespace BackupManager.Core.Licensing;

/// <summary>Stage of the licence notice; a new stage is announced once.</summary>
public enum LicenseNoticeStage
{
    Ok = 0,
    /// <summary>The licence ends soon.</summary>
    Ending = 1,
    /// <summary>The center does not work: no licence, it ended, or the clock is behind.</summary>
    Expired = 2,
}
