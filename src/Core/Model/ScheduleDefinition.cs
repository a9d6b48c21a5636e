namespace BackupManager.Core.Model;

/// <summary>Schedule of a job.</summary>
public sealed record ScheduleDefinition
{
    public ScheduleKind Kind { get; init; } = ScheduleKind.Daily;
    public TimeSpan TimeOfDay { get; init; }
    public IReadOnlyList<TimeSpan> ExtraTimesOfDay { get; init; } = Array.Empty<TimeSpan>();
    public IReadOnlyList<DayOfWeek> DaysOfWeek { get; init; } = Array.Empty<DayOfWeek>();
    public int DayOfMonth { get; init; } = 1;
    public int IntervalMinutes { get; init; }
    public int IntervalDays { get; init; }
    public int IntervalMonths { get; init; }
}

public enum ScheduleKind
{
    Manual = 0,
    Daily = 1,
    Weekly = 2,
    MonthlyOnDay = 3,
    EveryNMinutes = 4,
    EveryNDays = 5,
    EveryNMonths = 6,
}
