using BackupManager.Core.Model;
using BackupManager.Hub.Data;

namespace BackupManager.Hub.Web;

/// <summary>
/// Days and the page at a glance. A day is one of the rough kinds of a failure:
/// it sorted out, it did not, it did not happen, or nothing reached the hub.
/// </summary>
public static class OverviewCalendar
{
    /// <summary>A failed job stays current for at least a week after its report.</summary>
    public static readonly TimeSpan StaleJob = TimeSpan.FromDays(7);

    /// <summary>A failed job that declares no interval stays current for a month.</summary>
    public static readonly TimeSpan StaleUnscheduledJob = TimeSpan.FromDays(31);

    /// <summary>Missed days in the window from which a machine counts as missing out of habit.</summary>
    public const int HabitMisses = 4;

    /// <summary>
    /// The days of each machine from the reports it sent, and the issues
    /// that stand out on the page.
    /// </summary>
    public static CalendarView Build(
        IReadOnlyList<CalendarReport> reports,
        IReadOnlyDictionary<(string ClientKey, string MachineName), string?> aliases,
        DateTimeOffset now, TimeZoneInfo zone, int days, TimeSpan silenceAlarm,
        IReadOnlyDictionary<(string ClientKey, string MachineName), IReadOnlyList<MachineJob>>? jobLists = null)
    {
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        // The dates run oldest first and end today in the zone. For example, with days = 3 and
        // today being the 10th, they are the 8th, 9th and 10th.
        var dates = Enumerable.Range(0, days)
            .Select(i => today.AddDays(-(days - 1 - i)))
            .ToList();
        var machines = new List<CalendarMachine>();
        var issues = new List<CalendarIssue>();
        foreach (var machine in reports
            .Where(r => r.MachineName.Length > 0)
            .GroupBy(r => (r.ClientKey, Machine: r.MachineName.ToUpperInvariant())))
        {
            // The lists say which jobs the machine has and whether each of them
            // still runs. Without the list, every job counts and none is parked.
            IReadOnlyList<MachineJob>? machineJobs = null;
            // The lookup uses the upper-cased machine name, and names that differ only in case are
            // merged into one group.
            jobLists?.TryGetValue((machine.Key.ClientKey, machine.Key.Machine), out machineJobs);
            var known = machineJobs?
                .DistinctBy(j => j.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(j => j.Id, StringComparer.OrdinalIgnoreCase);
            // An empty job list also counts as parked, since All is true on no items, so such a
            // machine is never silent.
            var parked = machineJobs is not null && machineJobs.All(j => !j.Enabled);
            // Reports without a JobId always stay. With a list, reports of jobs not on it are
            // dropped. With an empty list, only reports without a JobId remain.
            var all = machine.Where(r => known is null || r.JobId is null || known.ContainsKey(r.JobId)).OrderBy(r => r.CreatedAtUtc).ToList();
            // A machine with no remaining reports is left off the page entirely.
            if (all.Count == 0) continue;
            // Disabled jobs still supply the latest report and the day cells, but not intervals or
            // current failures.
            var active = all.Where(r => known is null || r.JobId is null || (known.TryGetValue(r.JobId, out var j) && j.Enabled)).ToList();
            var latest = all[^1];
            // The shortest interval the running jobs declare in their newest
            // reports sets the silence threshold; nothing declared leaves it to
            // the alarm alone.
            var shortestInterval = active
                .GroupBy(r => r.JobName ?? string.Empty)
                .Select(j => j.Last().ExpectedIntervalMinutes)
                .Where(m => m > 0)
                .DefaultIfEmpty(0)
                .Min();
            var missingSince = SilenceRule.Threshold(
                silenceAlarm,
                shortestInterval > 0 ? TimeSpan.FromMinutes(shortestInterval) : null);
            var silent = !parked && now - latest.CreatedAtUtc > missingSince;
            // This is the local date when the threshold ran out after the last report. Empty days
            // from then on show as Silent.
            DateOnly? silentFrom = silent
                ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(latest.CreatedAtUtc + missingSince, zone).DateTime)
                : null;

            var byDay = all.ToLookup(r => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(r.CreatedAtUtc, zone).DateTime));
            var lastProvenAt = all
                .LastOrDefault(r => r.Kind == ReportKind.Snapshot
                    && r.Status is BackupStatus.Verified or BackupStatus.Completed)
                ?.CreatedAtUtc;
            // Failures come per job: a job whose newest copy or miss is a failed
            // copy, as long as it is still current next to the latest report.
            var failed = active
                .Where(r => r.Kind is ReportKind.Snapshot or ReportKind.Miss)
                .GroupBy(r => r.JobName ?? string.Empty)
                .Select(g => g.Last())
                .Where(r => r.Kind == ReportKind.Snapshot && IsBad(r.Status))
                .Where(r => latest.CreatedAtUtc - r.CreatedAtUtc <= StaleAfter(r.ExpectedIntervalMinutes))
                .ToList();
            // A date with no reports gets an empty group from the lookup.
            var cells = dates.Select(d => Cell(d, byDay[d].ToList(), silentFrom)).ToList();
            // A latest report that is bad, but not a current failed job, shows as Ok, because the
            // failure has either gone stale or been superseded. A latest heartbeat shows as Ok for
            // the same reason.
            var item = new CalendarMachine
            {
                ClientKey = machine.Key.ClientKey,
                ClientName = latest.ClientName,
                MachineName = latest.MachineName,
                Alias = aliases.TryGetValue((machine.Key.ClientKey, machine.Key.Machine), out var alias) ? alias : null,
                Jobs = machineJobs is null
                    ? string.Join(", ", all.Select(r => r.JobName).Where(j => !string.IsNullOrWhiteSpace(j)).Distinct())
                    : string.Join(", ", machineJobs.Select(j => j.Enabled ? j.Name : j.Name + " (выключено)")),
                Days = cells,
                LastAtUtc = latest.CreatedAtUtc,
                LastState = silent ? DayState.Silent
                    : failed.Count > 0 ? DayState.Bad
                    : StateOf(latest) == DayState.Bad ? DayState.Ok
                    : StateOf(latest),
                FailedJobs = failed.Count == 0
                    ? null
                    : string.Join(", ", failed.Select(f => string.IsNullOrWhiteSpace(f.JobName) ? "задание" : f.JobName)),
                FailedAtUtc = failed.Count > 0 ? failed.Max(f => f.CreatedAtUtc) : null,
                LastProvenUtc = lastProvenAt,
                Silent = silent,
                Hot = silent || failed.Count > 0
            };
            machines.Add(item);
            foreach (var report in failed)
            {
                issues.Add(new CalendarIssue
                {
                    Machine = item,
                    State = DayState.Bad,
                    JobName = report.JobName,
                    Text = string.IsNullOrWhiteSpace(report.ErrorMessage)
                        ? "Копия не удалась. Старые копии остаются на месте."
                        : $"{HubFormat.ShortError(report.ErrorMessage)}. Копия не засчитана, старые копии на месте.",
                    // A short message stays the summary alone; a longer one is
                    // kept in full as the detail.
                    Detail = HubFormat.HasMoreThanShort(report.ErrorMessage) ? report.ErrorMessage!.Trim() : null,
                    AtUtc = report.CreatedAtUtc,
                    ReportId = report.ReportId
                });
            }
            if (silent)
            {
                var sinceProven = all.LastOrDefault(r =>
                    r.Kind == ReportKind.Snapshot && r.Status is BackupStatus.Verified or BackupStatus.Completed);
                // The silence issue is dated by the last proven copy, and by the latest report
                // only when there is none, so it sorts by how long the machine has gone unproven.
                issues.Add(new CalendarIssue
                {
                    Machine = item,
                    State = DayState.Silent,
                    JobName = null,
                    Text = "Отчётов нет дольше обычного: компьютер выключен или не видит хранилище отчётов.",
                    AtUtc = sinceProven?.CreatedAtUtc ?? latest.CreatedAtUtc,
                    ReportId = latest.ReportId
                });
            }
        }

        // Missed days only start to matter once they pile up.
        var habit = machines
            .Select(m => (m, Missed: m.Days.Count(d => d.State == DayState.Miss)))
            .Where(x => x.Missed >= HabitMisses)
            .OrderByDescending(x => x.Missed)
            .FirstOrDefault();

        // Failures sort before silence and newest first. The clients keep the sorted order of
        // their first machine. Habit is the machine with the most missed days, at least
        // HabitMisses; a tie goes to the earlier machine, and the default tuple means none
        // qualifies.
        return new CalendarView
        {
            Dates = dates,
            Clients = machines
                .OrderBy(m => m.ClientName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(m => m.Title, StringComparer.CurrentCultureIgnoreCase)
                .GroupBy(m => m.ClientName)
                .ToList(),
            Issues = issues
                .OrderBy(i => i.State == DayState.Bad ? 0 : 1)
                .ThenByDescending(i => i.AtUtc)
                .ToList(),
            MachineCount = machines.Count,
            Habit = habit.m is null ? null : habit
        };
    }

    /// <summary>
    /// How long a failed job stays current after its report: three of its
    /// intervals, but at least a week. No interval in the report means a month.
    /// </summary>
    public static TimeSpan StaleAfter(long expectedIntervalMinutes) => expectedIntervalMinutes <= 0
        ? StaleUnscheduledJob
        : TimeSpan.FromMinutes(Math.Max(StaleJob.TotalMinutes, 3.0 * expectedIntervalMinutes));

    private static CalendarDay Cell(DateOnly date, IReadOnlyList<CalendarReport> reports, DateOnly? silentFrom)
    {
        var proven = reports.Count(r => r.Kind == ReportKind.Snapshot && IsProven(r.Status));
        var all = reports.OrderBy(r => r.CreatedAtUtc).ToList();
        // The closing verdict of each job that day.
        var lastProvenAt = all
            .LastOrDefault(r => r.Kind == ReportKind.Snapshot && IsProven(r.Status))
            ?.CreatedAtUtc;
        // The last Startup and the last Snapshot of each job are judged apart, so a failed startup
        // still marks the day even after a later good copy of the same job. Heartbeats count as
        // failures only when they come after the day's last proven copy.
        var failed = all
            .Where(r => r.Kind is ReportKind.Startup or ReportKind.Snapshot)
            .GroupBy(r => (r.Kind, Job: r.JobName ?? string.Empty))
            .Select(g => g.Last())
            .Where(r => IsBad(r.Status))
            .Concat(all.Where(r => r.Kind == ReportKind.Heartbeat
                && (!lastProvenAt.HasValue || r.CreatedAtUtc > lastProvenAt.Value)))
            .ToList();
        // Something went wrong that day, but nothing stayed failed.
        var recovered = failed.Count == 0 && all.Any(r => r.Kind == ReportKind.Heartbeat
            || (r.Kind is ReportKind.Startup or ReportKind.Snapshot && IsBad(r.Status)));
        var missed = reports.Count(r => r.Kind == ReportKind.Miss);
        var message = failed
            .Select(r => r.ErrorMessage)
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(HubFormat.ShortError)
            .FirstOrDefault();
        // The order is Bad, then Miss, then Ok, then Silent, then None. Silent only fills days
        // from silentFrom on that have nothing else.
        var state = failed.Count > 0 ? DayState.Bad
            : missed > 0 ? DayState.Miss
            : proven > 0 ? DayState.Ok
            : silentFrom is { } since && date >= since ? DayState.Silent
            : DayState.None;
        return new CalendarDay(date, state, proven, failed.Count, missed, message) { Recovered = recovered && state == DayState.Ok };
    }

    /// <summary>
    /// A heartbeat always reads as bad. A startup or snapshot reads as Ok unless its status is bad.
    /// </summary>
    private static DayState StateOf(CalendarReport report)
    {
        if (report.Kind == ReportKind.Miss) return DayState.Miss;
        if (report.Kind == ReportKind.Heartbeat) return DayState.Bad;
        if (IsBad(report.Status)) return DayState.Bad;
        return DayState.Ok;
    }

    /// <summary>
    /// A null status is neither proven nor bad.
    /// </summary>
    private static bool IsProven(BackupStatus? status) =>
        status is BackupStatus.Verified or BackupStatus.Completed;

    private static bool IsBad(BackupStatus? status) =>
        status is BackupStatus.Failed or BackupStatus.PreflightFailed;
}
