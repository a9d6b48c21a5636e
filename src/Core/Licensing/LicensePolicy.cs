namespace BackupManager.Core.Licensing;

/// <summary>Licence rules: which right is in effect, when the end is near, how long a machine's grant lasts.</summary>
public static class LicensePolicy
{
    /// <summary>A licence with this much or less left is ExpiringSoon.</summary>
    public static readonly TimeSpan ExpiringSoonWithin = TimeSpan.FromDays(14);
    /// <summary>How far the clock may read behind the stored mark before it counts as set back.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(1);
    /// <summary>A machine's grant lasts this long, so machines stop soon after the center's licence.</summary>
    public static readonly TimeSpan GrantLifetime = TimeSpan.FromDays(7);
    /// <summary>A grant with less than this left is issued again.</summary>
    public static readonly TimeSpan GrantRenewBefore = TimeSpan.FromDays(3);

    /// <summary>
    /// The right that lasts longest wins. No right — None, the center cannot work. A dated right
    /// with the clock behind <paramref name="clockMarkUtc"/> — Expired, so setting the clock back
    /// does not prolong a licence.
    /// </summary>
    public static LicenseStanding Evaluate(IEnumerable<LicenseEntitlement> entitlements, DateTimeOffset now, DateTimeOffset? clockMarkUtc)
    {
        var best = entitlements.OrderByDescending(e => e.ExpiresAtUtc ?? DateTimeOffset.MaxValue).FirstOrDefault();
        if (best is null)
        {
            return new LicenseStanding { State = LicenseState.None };
        }
        var trial = best.License?.Trial == true;
        if (best.ExpiresAtUtc is not { } expires)
        {
            return new LicenseStanding { State = LicenseState.Licensed, CanWork = true, IsTrial = trial, Entitlement = best };
        }
        if (clockMarkUtc is { } mark && now < mark - ClockTolerance)
        {
            return new LicenseStanding { State = LicenseState.Expired, IsTrial = trial, ExpiresAtUtc = expires, ClockBehindOfUtc = mark, Entitlement = best };
        }
        if (expires <= now)
        {
            return new LicenseStanding { State = LicenseState.Expired, IsTrial = trial, ExpiresAtUtc = expires, Entitlement = best };
        }
        return new LicenseStanding
        {
            State = expires - now <= ExpiringSoonWithin ? LicenseState.ExpiringSoon : LicenseState.Licensed,
            CanWork = true,
            IsTrial = trial,
            ExpiresAtUtc = expires,
            Entitlement = best
        };
    }

    public static LicenseNoticeStage NoticeStage(LicenseStanding standing, DateTimeOffset now)
        => !standing.CanWork ? LicenseNoticeStage.Expired
            : standing.ExpiresAtUtc is { } expires && expires - now <= ExpiringSoonWithin ? LicenseNoticeStage.Ending
            : LicenseNoticeStage.Ok;

    /// <summary><paramref name="value"/> + <paramref name="span"/>, held at the ends of the range instead of overflowing.</summary>
    public static DateTimeOffset Add(DateTimeOffset value, TimeSpan span)
        => span > TimeSpan.Zero && DateTimeOffset.MaxValue - value < span ? DateTimeOffset.MaxValue
            : span < TimeSpan.Zero && value - DateTimeOffset.MinValue < -span ? DateTimeOffset.MinValue
            : value + span;

    /// <summary>"модули №0, №3" — the bits set.</summary>
    public static string Describe(LicenseModules modules)
    {
        var bits = Enumerable.Range(0, 64).Where(bit => ((long)modules & (1L << bit)) != 0).Select(bit => "№" + bit).ToList();
        return bits.Count == 0 ? "без модулей" : "модули " + string.Join(", ", bits);
    }
}
