namespace BackupManager.Core.Licensing;

/// <summary>Modules a key opens, one bit each; the code names none of them, so they are told by bit number.</summary>
[Flags]
public enum LicenseModules : long
{
    None = 0,
}
