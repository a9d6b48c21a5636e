namespace BackupManager.Hub.Services;

/// <summary>Where the Hub's public host names point (PublicAccessService.GetStateAsync).</summary>
public enum PublicAccessState
{
    /// <summary>The public address is not known yet: no check has answered.</summary>
    Unknown,

    /// <summary>No host names: the Hub is reached by its public address alone.</summary>
    AddressOnly,

    /// <summary>A host name is not found in DNS.</summary>
    NotResolved,

    /// <summary>A host name points to another address than the Hub's public one.</summary>
    Elsewhere,

    /// <summary>Every host name points to the Hub's public address.</summary>
    InNameServers
}
