namespace BackupManager.Core.Licensing;

/// <summary>
/// State of the center's licence. Three files name it differently: the licence service (Licensed,
/// ExpiringSoon, Expired), the status (Valid: nothing to attend to) and the expiry warnings
/// (Trial or Active: a licence in effect, whose end is warned about). Working states are two, so
/// Valid and Active are Licensed, and Trial is ExpiringSoon; a trial key's own mark is
/// <see cref="LicenseStanding.IsTrial"/>.
/// </summary>
public enum LicenseState
{
    /// <summary>No licence: the center does not work.</summary>
    None = 0,
    Licensed = 1,
    Valid = Licensed,
    Active = Licensed,
    /// <summary>In effect, with <see cref="LicensePolicy.ExpiringSoonWithin"/> or less left.</summary>
    ExpiringSoon = 2,
    Trial = ExpiringSoon,
    /// <summary>Ended, or the clock is behind the time the center has already seen.</summary>
    Expired = 3,
}
