/*
 * Threshold returns silenceAlarm when expected is missing or not positive, otherwise expected plus
 * the part of silenceAlarm beyond one day, never below silenceAlarm: 30 h with 7 days expected
 * gives 7 d 6 h.
 */
namespace BackupManager.Hub.Web;

public static class SilenceRule
{
    private static readonly TimeSpan Daily = TimeSpan.FromDays(1);

    public static TimeSpan Threshold(TimeSpan silenceAlarm, TimeSpan? expected)
    {
        if (expected is null || expected.Value <= TimeSpan.Zero)
        {
            return silenceAlarm;
        }

        var quietHours = silenceAlarm > Daily ? silenceAlarm - Daily : TimeSpan.Zero;
        var planned = expected.Value + quietHours;
        return planned > silenceAlarm ? planned : silenceAlarm;
    }
}
