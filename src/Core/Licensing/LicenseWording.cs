using System.Globalization;

namespace BackupManager.Core.Licensing;

/// <summary>Dates and day counts in the licence texts, in Russian.</summary>
public static class LicenseWording
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>"05.03.2026 14:30" in <paramref name="zone"/>.</summary>
    public static string Date(DateTimeOffset value, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(value, zone).ToString("dd.MM.yyyy HH:mm", Russian);

    /// <summary>Whole days left, a started day counted as a day; 0 once ended.</summary>
    public static int DaysLeft(DateTimeOffset expires, DateTimeOffset now)
        => expires <= now ? 0 : (int)Math.Ceiling((expires - now).TotalDays);

    /// <summary>"1 день", "3 дня", "5 дней".</summary>
    public static string Days(int days)
    {
        var word = days % 10 == 1 && days % 100 != 11 ? "день"
            : days % 10 is >= 2 and <= 4 && days % 100 is < 12 or > 14 ? "дня"
            : "дней";
        return $"{days} {word}";
    }
}
