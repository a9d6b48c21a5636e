/*
 * Turns the per-client machine groups of a CalendarView into table rows, filters them by a text
 * query and a problem flag, and cuts them into pages. Build merges each client's machines into one
 * strip of days, keeping the most alarming state for each date according to Weight. It also counts
 * failed and silent machines and sorts problem clients first. Page rebuilds the full list on every
 * call before slicing it.
 */
namespace BackupManager.Hub.Web;

/// <summary>Строка таблицы — клиент: имя и его машины.</summary>
public sealed record CalendarClientRow
{
    public required string ClientName { get; init; }

    public required IGrouping<string, CalendarMachine> Machines { get; init; }

    /// <summary>
    /// One state per entry of view.Dates, with each machine's Days index-aligned to those dates;
    /// for Ok plus Miss on one date the cell shows Miss.
    /// </summary>
    public required IReadOnlyList<DayState> Days { get; init; }

    public bool Problem { get; init; }

    public int FailedMachines { get; init; }

    public int SilentMachines { get; init; }

    /// <summary>
    /// Null when no machine has a proven time, because Max skips nulls.
    /// </summary>
    public DateTimeOffset? LastProvenUtc { get; init; }

    public bool MatchedMachine { get; init; }
}

/// <summary>Страница таблицы плюс то, что нужно её отрисовке.</summary>
public sealed record CalendarRowsPage(
    IReadOnlyList<CalendarClientRow> Rows,
    IReadOnlyList<DateOnly> Dates,
    int Skip,
    int Total,
    TimeZoneInfo Zone,
    DateTimeOffset Now)
{
    /// <summary>
    /// Skip value for the next request.
    /// </summary>
    public int Next => Skip + Rows.Count;

    public bool More => Next < Total;
}

public static class CalendarClients
{
    public const int PageSize = 50;

    /// <summary>Все клиенты таблицы: проблемные первыми, внутри — по алфавиту.</summary>
    public static IReadOnlyList<CalendarClientRow> Build(CalendarView view, string? query)
    {
        var text = query?.Trim() ?? "";
        var rows = new List<CalendarClientRow>();

        foreach (var machines in view.Clients)
        {
            var matchedClient = Contains(machines.Key, text);
            // Only set when the client name did not match, so it marks rows kept for a machine
            // name or alias.
            var matchedMachine = !matchedClient
                && machines.Any(m => Contains(m.MachineName, text) || Contains(m.Alias, text));

            // An empty query matches nothing, yet this check keeps every row.
            if (text.Length > 0 && !matchedClient && !matchedMachine)
                continue;

            var list = machines.ToList();
            rows.Add(new CalendarClientRow
            {
                ClientName = machines.Key,
                Machines = machines,
                Days = view.Dates
                    .Select((_, i) => list.Select(m => m.Days[i].State).OrderByDescending(Weight).FirstOrDefault())
                    .ToList(),
                Problem = list.Any(IsProblem),
                FailedMachines = list.Count(m => m.LastState == DayState.Bad),
                SilentMachines = list.Count(m => m.Silent),
                LastProvenUtc = list.Max(m => m.LastProvenUtc),
                MatchedMachine = matchedMachine,
            });
        }

        return rows.OrderBy(r => r.Problem ? 0 : 1)
            .ThenBy(r => r.ClientName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static CalendarRowsPage Page(
        CalendarView view, int skip, bool onlyProblems, string? query, TimeZoneInfo zone, DateTimeOffset now)
    {
        var rows = Build(view, query).Where(r => !onlyProblems || r.Problem).ToList();
        // With 80 rows, a skip of 120 becomes 80, which gives an empty page with More false.
        skip = Math.Clamp(skip, 0, rows.Count);

        return new CalendarRowsPage(
            rows.Skip(skip).Take(PageSize).ToList(), view.Dates, skip, rows.Count, zone, now);
    }

    /// <summary>
    /// Any one condition is enough: hot, a last state other than Ok, or any Bad, Silent or Miss
    /// day.
    /// </summary>
    public static bool IsProblem(CalendarMachine machine) =>
        machine.Hot
        || machine.LastState != DayState.Ok
        || machine.Days.Any(d => d.State is DayState.Bad or DayState.Silent or DayState.Miss);

    /// <summary>Когда в клетке несколько машин, показываем самую тревожную.</summary>
    public static int Weight(DayState state) => state switch
    {
        DayState.Bad => 4,
        DayState.Silent => 3,
        DayState.Miss => 2,
        DayState.Ok => 1,
        _ => 0,
    };

    private static bool Contains(string? value, string text) =>
        text.Length > 0 && value != null && value.Contains(text, StringComparison.CurrentCultureIgnoreCase);
}
