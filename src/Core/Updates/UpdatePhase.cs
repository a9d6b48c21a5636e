namespace BackupManager.Core.Updates;

/// <summary>Where the last update of a product stands.</summary>
public enum UpdatePhase
{
    /// <summary>No update has been attempted.</summary>
    Idle = 0,
    /// <summary>The product started with a newer version than at its previous start.</summary>
    Completed = 1,
    /// <summary>The last install was refused or went wrong; the message says why.</summary>
    Failed = 2,
}
