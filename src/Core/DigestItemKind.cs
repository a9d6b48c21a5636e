namespace BackupManager.Core;

/// <summary>
/// Kind of a problem item on the overview digest: Missing and MiksUnpicked are failures, Silent and
/// FrozenClient are silence (see the Hub's DigestItem.IsFailure / IsSilent).
/// </summary>
public enum DigestItemKind
{
    Missing = 0,
    MiksUnpicked = 1,
    Silent = 2,
    FrozenClient = 3,
}
