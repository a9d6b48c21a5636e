using BackupManager.Core.Errors;
using BackupManager.Core.Model;

namespace BackupManager.Application.Jobs;

/// <summary>Whether a job can run at all: the check the program makes before it saves or runs a job.</summary>
public static class JobValidator
{
    /// <summary>Throws <see cref="ConfigurationException"/> with the first fault found.</summary>
    public static void EnsureValid(BackupJob job)
    {
        var name = job.Name?.Trim() ?? string.Empty;
        Check(name.Length > 0, "У задания нет имени.", "Name is empty");
        Check(name.Length <= 200, $"Имя задания «{name}» длиннее 200 знаков.", "Name is too long");
        var label = $"Задание «{name}»: ";

        Check(job.Sources.Count > 0 || job.Database is not null || job.OneC is not null,
            label + "не указано, что копировать.", "Sources are empty");
        Check(job.Sources.All(s => !string.IsNullOrWhiteSpace(s.Path) && !string.IsNullOrWhiteSpace(s.ArchiveRoot)),
            label + "у источника нет пути или папки в архиве.", "Source path or archive root is empty");
        Check(job.Sources.Select(s => s.ArchiveRoot).Distinct(StringComparer.OrdinalIgnoreCase).Count() == job.Sources.Count,
            label + "два источника ложатся в одну папку архива.", "Duplicate archive root");

        foreach (var storage in job.AdditionalStorages.Prepend(job.Storage))
        {
            CheckStorage(storage, label);
        }

        CheckSchedule(job.Schedule, label);
        Check(job.Retention.KeepLastCount >= 1, label + "хранить нужно хотя бы одну копию.", "Retention.KeepLastCount < 1");
        Check(Enum.IsDefined(job.Compression) && Enum.IsDefined(job.ShadowCopy),
            label + "сжатие или теневая копия заданы неверно.", $"Compression {job.Compression}, ShadowCopy {job.ShadowCopy}");
        Check(job.ArchivePasswordSecretId is null || job.ArchivePasswordSecretId.Length > 0,
            label + "шифрование включено, а пароль не задан.", "ArchivePasswordSecretId is empty");
    }

    private static void CheckStorage(StorageTarget storage, string label)
    {
        Check(Enum.IsDefined(storage.Kind), label + "вид хранилища неизвестен.", $"Storage kind {(int)storage.Kind}");
        if (storage.Kind is StorageKind.LocalDirectory)
        {
            Check(!string.IsNullOrWhiteSpace(storage.RemoteRootPath), label + "не указана папка для копий.", "RemoteRootPath is empty");
            return;
        }
        if (storage.Kind is StorageKind.HubDirect)
        {
            return;
        }
        Check(!string.IsNullOrWhiteSpace(storage.Host), label + "не указан адрес хранилища.", "Storage host is empty");
        Check(storage.Port is >= 0 and <= 65535, label + $"порт {storage.Port} неверен.", "Storage port out of range");
        Check(storage.Kind != StorageKind.S3 || !string.IsNullOrWhiteSpace(storage.S3Bucket),
            label + "не указан бакет S3.", "S3Bucket is empty");
    }

    private static void CheckSchedule(ScheduleDefinition schedule, string label)
    {
        Check(Enum.IsDefined(schedule.Kind), label + "вид расписания неизвестен.", $"Schedule kind {(int)schedule.Kind}");
        Check(schedule.ExtraTimesOfDay.Prepend(schedule.TimeOfDay).All(t => t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)),
            label + "время запуска вне суток.", "TimeOfDay out of range");
        var fault = schedule.Kind switch
        {
            ScheduleKind.Weekly when schedule.DaysOfWeek.Count == 0 => "не отмечены дни недели",
            ScheduleKind.MonthlyOnDay or ScheduleKind.EveryNMonths when schedule.DayOfMonth is < 1 or > 31 => "день месяца вне 1–31",
            ScheduleKind.EveryNMinutes when schedule.IntervalMinutes < 1 => "не задан промежуток в минутах",
            ScheduleKind.EveryNDays when schedule.IntervalDays < 1 => "не задан промежуток в днях",
            ScheduleKind.EveryNMonths when schedule.IntervalMonths < 1 => "не задан промежуток в месяцах",
            _ => null,
        };
        Check(fault is null, label + "в расписании " + fault + ".", $"Schedule {schedule.Kind}: {fault}");
    }

    private static void Check(bool condition, string userMessage, string technicalDetails)
    {
        if (!condition)
        {
            throw new ConfigurationException(userMessage, technicalDetails);
        }
    }
}
