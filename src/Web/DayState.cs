namespace BackupManager.Hub.Web;

/// <summary>What a calendar day cell shows.</summary>
public enum DayState
{
    /// <summary>Nothing happened that day.</summary>
    None = 0,
    /// <summary>A proven copy.</summary>
    Ok = 1,
    /// <summary>A copy or start failed and stayed failed.</summary>
    Bad = 2,
    /// <summary>A scheduled run did not happen.</summary>
    Miss = 3,
    /// <summary>The machine had gone silent by then.</summary>
    Silent = 4,
}
