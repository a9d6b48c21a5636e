/*
 * Renders jobs as Russian display text for machine tables and job pages. Sources are joined with
 * "; ", or shown as a dash when there are none. Storage kind titles and weekday order come from
 * HubJobForm's lists, so edits there show up here. Status turns a machine's job-acceptance state
 * into a CSS class and a label.
 */
using System.Globalization;
using BackupManager.Core.Model;

namespace BackupManager.Hub.Web;

/// <summary>Расписание и источники по-русски — для таблицы машин и страницы заданий.</summary>
public static class HubJobText
{
    public static string Sources(BackupJob job) =>
        job.Sources.Count == 0 ? HubFormat.Dash : string.Join("; ", job.Sources.Select(static s => s.Path));

    public static string Storage(BackupJob job) => job.Storage.Describe();

    public static string Schedule(ScheduleDefinition schedule)
    {
        // The primary time comes first, followed by the extras.
        var times = string.Join(", ",
            schedule.ExtraTimesOfDay.Prepend(schedule.TimeOfDay).Select(Time));
        // Weekly days follow Week order, Monday first, whatever order DaysOfWeek holds.
        // EveryNMinutes shows only the start time. Kinds not matched here fall back to the enum
        // name.
        return schedule.Kind switch
        {
            ScheduleKind.Daily => "ежедневно в " + times,
            ScheduleKind.Weekly => string.Join(", ",
                HubJobForm.Week.Where(w => schedule.DaysOfWeek.Contains(w.Day)).Select(static w => w.Short))
                + " в " + times,
            ScheduleKind.MonthlyOnDay => $"ежемесячно, {schedule.DayOfMonth}-го в {times}",
            ScheduleKind.EveryNMinutes => $"каждые {schedule.IntervalMinutes} мин с {Time(schedule.TimeOfDay)}",
            ScheduleKind.EveryNDays => $"раз в {schedule.IntervalDays} дн. в {times}",
            ScheduleKind.EveryNMonths => $"раз в {schedule.IntervalMonths} мес., {schedule.DayOfMonth}-го в {times}",
            ScheduleKind.Manual => "вручную",
            _ => schedule.Kind.ToString(),
        };
    }

    /// <summary>
    /// For an unlisted kind, FirstOrDefault returns the default tuple with a null Title, so the
    /// enum name is shown instead.
    /// </summary>
    public static string StorageKind(StorageKind kind) =>
        HubJobForm.StorageKinds.FirstOrDefault(k => k.Kind == kind).Title ?? kind.ToString();

    /// <summary>Подпись состояния приёма заданий от центра.</summary>
    public static (string Css, string Text) Status(MachineJobsState state) => state.Status switch
    {
        "applied" => ("ok", state.AppliedSerial > 0 ? $"применено, №{state.AppliedSerial}" : "применено"),
        "error" => ("bad", state.FailedSerial is { } no ? $"ошибка, №{no} не применён" : "ошибка"),
        "disabled" => ("warn", "центру не разрешено менять задания"),
        "idle" => ("mute", "заданий от центра нет"),
        _ => ("mute", state.Status),
    };

    private static string Time(TimeSpan value) => value.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
}
