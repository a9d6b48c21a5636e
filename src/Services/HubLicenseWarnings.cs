using System.Globalization;
using BackupManager.Core.Licensing;
using BackupManager.Hub.Data;

namespace BackupManager.Hub.Services;

/// <summary>
/// The administrator's warning about the approaching end of the licence. The key is built from the
/// licence number, the expiry moment and the threshold day, so each warning is issued only once.
/// </summary>
public sealed class HubLicenseWarnings(HubBotRepository store)
{
    /// <summary>
    /// The text of the warning about the approaching end of the licence — or null, when there is none
    /// (the licence is not in effect, the end is further away than every threshold, or the
    /// warning has already been issued for this very licence and threshold).
    /// </summary>
    public async Task<(string Key, string Text)?> TakeAsync(
        HubLicenseStatus status, IReadOnlyList<int> days, CancellationToken cancellationToken)
    {
        if (status.Standing.State is not (LicenseState.Trial or LicenseState.Active)
            || status.Standing.ExpiresAtUtc is not { } expires
            || status.License is not { } license)
        {
            return null;
        }

        var left = expires - status.Now;
        if (left <= TimeSpan.Zero)
        {
            return null;
        }

        // Thresholds come ascending, so the smallest one not yet passed is taken: with 30, 7, 1
        // and 3 days left, 7 is chosen, and the 30-day warning is never sent late. Zero means no
        // threshold is reached.
        var day = Thresholds(days).FirstOrDefault(d => left <= TimeSpan.FromDays(d));
        if (day == 0)
        {
            return null;
        }

        // The expiry is part of the key, so a renewed licence with a new end date gets its
        // warnings again.
        var key = $"{license.Number}|{expires.UtcDateTime.ToString("O", CultureInfo.InvariantCulture)}|{day}";
        // Only MarkSentAsync records the key, so until it is called the same warning is offered
        // again on every call.
        if (await store.WasWarnedAsync(key, cancellationToken))
        {
            return null;
        }

        // Partial days round up: 2.1 days left reads as 3 days.
        var remain = Math.Max(1, (int)Math.Ceiling(left.TotalDays));
        var text = $"⚠️ Лицензия центра отчётов {license.Number} заканчивается через {DaysText(remain)} — "
                   + $"{expires.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU"))}.\n"
                   + "Попросите у DralaRex продление и введите новый ключ в «Настройки → Лицензия» — компьютеры получат его сами.";
        return (key, text);
    }

    public Task MarkSentAsync(string key, CancellationToken cancellationToken) =>
        store.RememberWarningAsync(key, cancellationToken);

    /// <summary>A sanitised list of thresholds: distinct values in the range 1-365, in ascending order.</summary>
    public static IReadOnlyList<int> Thresholds(IReadOnlyList<int> days) =>
        (days ?? Array.Empty<int>()).Where(d => d is > 0 and <= 365).Distinct().OrderBy(d => d).ToList();

    /// <summary>
    /// Validates the threshold days from the form: the string is divided by ,/;/spaces, each
    /// fragment — an integer from 1 to 365. Returns the distinct descending values or the reason
    /// for the error.
    /// </summary>
    public static (IReadOnlyList<int> Days, string? Error) ParseDays(string? text)
    {
        // One bad fragment rejects the whole input; the order entered does not matter, since
        // TakeAsync re-sorts the days ascending.
        var parts = (text ?? string.Empty).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var days = new List<int>();
        foreach (var part in parts)
        {
            if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var day)
                || day is < 1 or > 365)
            {
                return (Array.Empty<int>(), $"«{part}» — не число дней от 1 до 365. Пример: 30, 7, 1.");
            }

            days.Add(day);
        }

        return days.Count == 0
            ? (Array.Empty<int>(), "Укажите хотя бы один порог в днях, например 30, 7, 1.")
            : (days.Distinct().OrderByDescending(d => d).ToList(), null);
    }

    /// <summary>«30 days»/«7 days»/«1 day» — with an ordinary Russian coordination.</summary>
    public static string DaysText(int days)
    {
        var word = days % 10 == 1 && days % 100 != 11
            ? "день"
            : days % 10 is >= 2 and <= 4 && days % 100 is < 12 or > 14
                ? "дня"
                : "дней";
        return $"{days} {word}";
    }
}
