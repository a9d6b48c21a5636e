using BackupManager.Infrastructure.Storage;

namespace BackupManager.Hub.Web;

/// <summary>The wall calendar partial's input: the calendar view, the zone it is shown in, the current time and the grouping/rename switches.</summary>
public sealed record CalendarPartial(CalendarView View, TimeZoneInfo Zone, DateTimeOffset Now, bool Grouped, bool Rename = true);

/// <summary>
/// One machine's issue digest: the issue, its streak, when it was last proven, and the recent days (Fortnight). Machine is the issue's machine.
/// </summary>
public sealed record DigestMachine
{
    public required CalendarIssue Issue { get; init; }
    public CalendarMachine Machine => Issue.Machine;
    public int Streak { get; init; }
    public DateTimeOffset? LastProvenUtc { get; init; }
    public required IReadOnlyList<CalendarDay> Fortnight { get; init; }
}

/// <summary>One writer to a storage location.</summary>
public sealed record DigestWriter(string Machine, string? Client, string? Job, long Bytes, long PerDayBytes, DateTimeOffset LastAtUtc);

/// <summary>
/// A storage location's data: name, note, our bytes, capacity, growth per day, derived free/other space and days left, and its writers.
/// Null fields mean unmeasured (not zero).
/// </summary>
public sealed record DigestStorage
{
    public required string Key { get; init; }
    public required string Title { get; init; }
    public string? Name { get; init; }
    public string? Note { get; init; }
    public long OursBytes { get; init; }
    public long? TotalBytes { get; init; }
    public long PerDayBytes { get; init; }
    /// <summary>
    /// Measured free space wins. Otherwise it is capacity minus our bytes, clamped at zero, so
    /// space used by others is not subtracted.
    /// </summary>
    public long? FreeBytes => MeasuredFreeBytes ?? (TotalBytes is long total ? Math.Max(0L, total - OursBytes) : null);
    public long? MeasuredFreeBytes { get; init; }
    /// <summary>
    /// Known only when free space and capacity are both measured. For example, 1000 total, 500 free
    /// and 300 ours gives 200.
    /// </summary>
    public long? OtherBytes => MeasuredFreeBytes is long free && TotalBytes is long total ? Math.Max(0L, total - free - OursBytes) : null;
    public string? CapacitySource { get; init; }
    /// <summary>
    /// Null without a free figure or positive growth. Rounds down and caps at int.MaxValue, so 700
    /// free at 300 per day gives 2.
    /// </summary>
    public int? DaysLeft => FreeBytes is long free && PerDayBytes > 0 ? (int)Math.Min(int.MaxValue, free / PerDayBytes) : null;
    /// <summary>
    /// Tight and Soon never overlap: day 14 counts as Tight, day 45 as Soon.
    /// </summary>
    public bool Tight => DaysLeft is int days && days <= 14;
    public bool Soon => DaysLeft is int days && days > 14 && days <= 45;
    public required IReadOnlyList<DigestWriter> Writers { get; init; }
    public DateTimeOffset? MeasuredAtUtc { get; init; }
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AliasKeys { get; init; } = Array.Empty<string>();
}
