/*
 * Turns a series of collection results into at most one warning per failure streak and one
 * recovery notice after it, returning null when there is nothing to announce. Failed remembers
 * when the streak began and warns once it has lasted AlarmAfter. A result with no failed folders
 * ends the streak in Observe, which reports recovery only if a warning went out.
 */
namespace BackupManager.Hub.Services;

public sealed class CollectHealth(TimeProvider timeProvider)
{
    /// <summary>С какого срока сбои сбора перестают быть проблемой одного отчёта — и о них объявляют.</summary>
    public static readonly TimeSpan AlarmAfter = TimeSpan.FromHours(1);

    private DateTimeOffset? _failingSince;

    private bool _announced;

    public string? Observe(CollectResult result)
    {
        if (result.FailedFolders.Count > 0)
        {
            return Failed("не разобраны папки отчётов: " + string.Join("; ", result.FailedFolders));
        }

        _failingSince = null;
        if (!_announced)
        {
            return null;
        }

        _announced = false;
        return "✅ Центр отчётов снова забирает отчёты с хранилища.";
    }

    public string? Failed(string reason)
    {
        var now = timeProvider.GetUtcNow();
        // Only the first failure sets the start: failures at 10:00 and 10:20 stay silent, and the
        // one at 11:05 warns because 65 minutes is not below AlarmAfter.
        _failingSince ??= now;
        if (_announced || now - _failingSince < AlarmAfter)
        {
            return null;
        }

        _announced = true;
        return $"⚠\uFE0F Центр отчётов не может забрать отчёты с хранилища уже больше {(int) AlarmAfter.TotalHours} ч.\n" +
               $"Причина: {reason}\n" +
               "Пока это так, центр не видит ни копий, ни сбоев клиентов, а сообщения о молчании могут оказаться ложными. Проверьте хранилище в настройках центра.";
    }
}
