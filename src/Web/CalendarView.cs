/*
 * Immutable view data for a calendar: dates, machines grouped by client, issues, and an optional
 * machine paired with a day count.
 */
namespace BackupManager.Hub.Web;

public sealed record CalendarView
{
    public required IReadOnlyList<DateOnly> Dates { get; init; }

    /// <summary>
    /// Nach Mandant gruppiert.
    /// </summary>
    public required IReadOnlyList<IGrouping<string, CalendarMachine>> Clients { get; init; }
    public required IReadOnlyList<CalendarIssue> Issues { get; init; }

    public int MachineCount { get; init; }
    /// <summary>
    /// Several issues on the same client and machine pair count as one.
    /// </summary>
    public int ProblemMachines => Issues.Select(i => (i.Machine.ClientKey, i.Machine.MachineName)).Distinct().Count();

    public (CalendarMachine Machine, int Days)? Habit { get; init; }
}
