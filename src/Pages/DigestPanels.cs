using BackupManager.Hub.Web;

namespace BackupManager.Hub.Pages;

/// <summary>Вписывает панель процесса в одну страницу общего списка.</summary>
/// <param name="Machine">Устройство или виртуальная машина.</param>
/// <param name="Problem">Модель панели.</param>
/// <param name="From">Адрес возврата.</param>
/// <param name="Zone">Часовой пояс Hub.</param>
/// <param name="Now">Текущий момент.</param>
public sealed record DigestMachinePanel(CalendarMachine Machine, DigestMachine Problem, string From, TimeZoneInfo Zone, DateTimeOffset Now);

/// <summary>Показывает совокупную карточку без отдельной страницы.</summary>
/// <param name="Item">Сгруппированная ошибка.</param>
/// <param name="Zone">Часовой пояс Hub.</param>
/// <param name="Now">Текущее время.</param>
public sealed record DigestGroupPanel(DigestItem Item, TimeZoneInfo Zone, DateTimeOffset Now);

/// <summary>Вписывает проблему хранения в общую страницу списка.</summary>
/// <param name="Storage">Модель хранения.</param>
/// <param name="Zone">Часовой пояс Hub.</param>
/// <param name="Now">Текущее время.</param>
public sealed record DigestStoragePanel(DigestStorage Storage, TimeZoneInfo Zone, DateTimeOffset Now);
