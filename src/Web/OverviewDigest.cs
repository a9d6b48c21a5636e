using System.Security.Cryptography;
using System.Text;
using BackupManager.Core;
using BackupManager.Core.Model;
using BackupManager.Hub.Data;

namespace BackupManager.Hub.Web;

/// <summary>
/// The overview's digest: failed copies grouped by their cause, silent machines (a client with
/// several machines, all silent, gets its own group), the storages the reports write to with
/// their growth, and the favourite clients.
/// </summary>
public static class OverviewDigest
{
    private const int FortnightDays = 14;

    public static DigestView Build(CalendarView calendar, IReadOnlyList<CalendarReport> reports,
        IReadOnlyList<StorageUsageRow> usage, IReadOnlyDictionary<string, long> capacities,
        IReadOnlySet<string> favorites, DateTimeOffset now, IReadOnlyList<StorageUsageRow> measurements)
    {
        var machines = calendar.Clients.SelectMany(client => client).ToList();
        // A silent machine counts among the silent only, so its failures stay out of the failure groups.
        var items = calendar.Issues
            .Where(i => i.State == DayState.Bad && !i.Machine.Silent)
            .GroupBy(i => i.Text)
            .Select(cause => new DigestItem
            {
                Kind = DigestItemKind.Missing,
                Key = "bad-" + Hash(cause.Key),
                Machines = cause.Select(Entry).ToList(),
            })
            .ToList();

        var silent = calendar.Issues.Where(i => i.State == DayState.Silent).Select(Entry).ToList();
        var frozen = silent
            .GroupBy(m => m.Machine.ClientKey)
            .Where(g => g.Count() > 1 && machines.Where(m => m.ClientKey == g.Key).All(m => m.Silent))
            .ToList();
        items.AddRange(frozen.Select(g => new DigestItem
        {
            Kind = DigestItemKind.FrozenClient,
            Key = "frozen-" + Hash(g.Key),
            Machines = g.ToList(),
        }));
        var rest = silent.Where(m => frozen.All(g => g.Key != m.Machine.ClientKey)).ToList();
        if (rest.Count > 0)
        {
            items.Add(new DigestItem { Kind = DigestItemKind.Silent, Key = "silent", Machines = rest });
        }

        return new DigestView
        {
            ProvenLastDay = reports.Count(r => r.Kind == ReportKind.Snapshot
                && r.Status is BackupStatus.Verified or BackupStatus.Completed
                && now - r.CreatedAtUtc <= TimeSpan.FromDays(1)),
            ClientCount = calendar.Clients.Count,
            MachineCount = calendar.MachineCount,
            FailedMachines = machines.Count(m => m.LastState == DayState.Bad),
            SilentMachines = machines.Count(m => m.Silent),
            Items = items,
            Storages = Storages(usage, capacities, measurements),
            Favorites = machines
                .Where(m => favorites.Contains(m.ClientKey))
                .GroupBy(m => m.ClientKey)
                .Select(g => new DigestFavorite(g.First().ClientName, g.Any(m => m.Hot)))
                .OrderBy(f => f.ClientName, StringComparer.CurrentCultureIgnoreCase)
                .ToList(),
        };
    }

    /// <summary>A storage key as people read it: the address without its scheme and closing slash.</summary>
    public static string TitleOf(string storageKey)
    {
        var title = storageKey.Trim();
        var scheme = title.IndexOf("://", StringComparison.Ordinal);
        title = (scheme >= 0 ? title[(scheme + 3)..] : title).TrimEnd('/', '\\');
        return title.Length == 0 ? "без адреса" : title;
    }

    private static DigestMachine Entry(CalendarIssue issue) => new()
    {
        Issue = issue,
        Streak = Streak(issue.Machine.Days, issue.State),
        LastProvenUtc = issue.Machine.LastProvenUtc,
        Fortnight = issue.Machine.Days.Skip(Math.Max(0, issue.Machine.Days.Count - FortnightDays)).ToList(),
    };

    /// <summary>Days in a row, up to the last one, in the issue's state; an empty today is skipped.</summary>
    private static int Streak(IReadOnlyList<CalendarDay> days, DayState state)
    {
        var i = days.Count - 1;
        if (i >= 0 && days[i].State == DayState.None)
        {
            i--;
        }
        var streak = 0;
        for (; i >= 0 && days[i].State == state; i--)
        {
            streak++;
        }
        return streak;
    }

    /// <summary>
    /// One storage per address; addresses whose measurements name the same storage id are one
    /// storage, under the address most jobs write to. A capacity entered by hand wins over a
    /// measured one; growth is each job's average per day over the usage window.
    /// </summary>
    private static List<DigestStorage> Storages(IReadOnlyList<StorageUsageRow> usage,
        IReadOnlyDictionary<string, long> capacities, IReadOnlyList<StorageUsageRow> measurements)
    {
        var measured = measurements
            .GroupBy(m => m.StorageKey)
            .ToDictionary(g => g.Key, g => g.MaxBy(m => m.LatestAtUtc)!);
        string Identity(string key) => measured.TryGetValue(key, out var m) && !string.IsNullOrEmpty(m.StorageId)
            ? "id:" + m.StorageId
            : "key:" + key;

        var storages = new List<DigestStorage>();
        foreach (var group in usage.GroupBy(r => Identity(r.StorageKey)))
        {
            var keys = group.GroupBy(r => r.StorageKey)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => g.Key).ToList();
            var writers = group
                .Select(r => new DigestWriter(r.MachineName, r.ClientName, r.JobName, r.LatestBytes, PerDay(r), r.LatestAtUtc))
                .OrderByDescending(w => w.Bytes)
                .ToList();
            var measure = keys.Where(measured.ContainsKey).Select(k => measured[k]).MaxBy(m => m.LatestAtUtc);
            long? manual = keys.Where(capacities.ContainsKey).Select(k => (long?)capacities[k]).FirstOrDefault();
            storages.Add(new DigestStorage
            {
                Key = keys[0],
                Title = TitleOf(keys[0]),
                OursBytes = writers.Sum(w => w.Bytes),
                TotalBytes = manual ?? measure?.TotalBytes,
                CapacitySource = manual is not null ? "manual" : measure?.TotalBytes is not null ? measure.Source : null,
                MeasuredFreeBytes = measure?.FreeBytes,
                PerDayBytes = writers.Sum(w => w.PerDayBytes),
                Writers = writers,
                MeasuredAtUtc = writers.Max(w => w.LastAtUtc),
                Aliases = keys.Skip(1).Select(TitleOf).ToList(),
                AliasKeys = keys.Skip(1).ToList(),
            });
        }

        return storages
            .OrderBy(s => s.Tight ? 0 : s.Soon ? 1 : 2)
            .ThenByDescending(s => s.OursBytes)
            .ToList();
    }

    private static long PerDay(StorageUsageRow row)
        => row.BaseBytes is { } start && row.BaseAtUtc is { } since && (row.LatestAtUtc - since).TotalDays >= 1
            ? (long)((row.LatestBytes - start) / (row.LatestAtUtc - since).TotalDays)
            : 0;

    private static string Hash(string text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12].ToLowerInvariant();
}
