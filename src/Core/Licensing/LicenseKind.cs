namespace BackupManager.Core.Licensing;

/// <summary>What a key is for.</summary>
public enum LicenseKind
{
    /// <summary>A machine's free-edition key, entered in the client program.</summary>
    FreeEdition = 1,
    /// <summary>A key for one center, bound to its center code.</summary>
    Center = 2,
    /// <summary>The maker's service key.</summary>
    ServiceOperator = 3,
}
