namespace BackupManager.Hub.Web;

public sealed record CalendarView
{
    private readonly IReadOnlyList<DateOnly> dates;
    private readonly IReadOnlyList<IGrouping<string, CalendarMachine>> clients;
    private readonly IReadOnlyList<CalendarIssue> issues;
    private readonly int machineCount;
    private readonly (CalendarMachine, int)? habit;

    public required IReadOnlyList<DateOnly> Dates { get => dates; init => dates = value; }

    /// <summary>
    /// Nach Mandant gruppiert.
    /// </summary>
    public required IReadOnlyList<IGrouping<string, CalendarMachine>> Clients { get => clients; init => clients = value; }
    public required IReadOnlyList<CalendarIssue> Issues { get => issues; init => issues = value; }

    public int MachineCount { get => machineCount; init => machineCount = value; }
    /// <summary>
    /// Machines are keyed by client key and name together, so several issues on one machine count
    /// once, while equal names under different clients count separately. Recomputed on every read.
    /// </summary>
    public int ProblemMachines => Issues.Select(i => (i.Machine.ClientKey, i.Machine.MachineName)).Distinct().Count();

    public (CalendarMachine Machine, int Days)? Habit { get => habit; init => habit = value; }
}
