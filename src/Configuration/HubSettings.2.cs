namespace BackupManager.Hub.Configuration;

/// <summary>
/// Параметры цифровых пропусков, выдаваемых компьютерам.
/// </summary>
public sealed record HubSignatureSettings
{
    /// <summary>
    /// By default passports are issued, a signature is not required, and a passport lasts 730 days,
    /// about two years.
    /// </summary>
    public static readonly HubSignatureSettings Default = new();


    /// <summary>
    /// Выдавать новым компьютерам цифровой пропуск. Переключается из интерфейса — без перезапуска.
    /// </summary>
    public bool IssuePassports { get; init; } = true;


    /// <summary>
    /// Подпись обязательна — прямое проведение данных без пропуска сервер не принимает.
    /// </summary>
    public bool RequireSignature { get; init; }


    /// <summary>Показывать в журнале привязку нового экземпляра с таким же адресом компьютера.</summary>
    public bool NotifyAboutNewMachines { get; init; } = true;

    /// <summary>Срок действия пропуска.</summary>
    public TimeSpan PassportLifetime { get; init; } = TimeSpan.FromDays(730);
}

/// <summary>
/// This holds the schedule, retention and options for backing up the Hub's own database.
/// </summary>
public sealed record HubSelfBackupSettings
{
    public static readonly HubSelfBackupSettings Default = new();

    /// <summary>
    /// Точка защищённого хранилища для пароля резервной копии служебной базы.
    /// </summary>
    public const string PasswordSecretId = "hub.selfbackup.password";


    /// <summary>Резервное копирование своей базы — по расписанию Хаба. По умолчанию включено.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// With the defaults the backup runs weekly, on Sunday at 03:00.
    /// </summary>
    public DayOfWeek Day { get; init; } = DayOfWeek.Sunday;

    public TimeSpan TimeOfDay { get; init; } = TimeSpan.FromHours(3);

    /// <summary>Приращений в цепочке; 0 — каждая копия отдельно полная.</summary>
    public int IncrementalCount { get; init; } = 2;

    /// <summary>
    /// With IncrementalCount 2, a chain is one full copy plus two increments, so two chains keep up
    /// to six copies.
    /// </summary>
    public int KeepChains { get; init; } = 2;

    /// <summary>
    /// Папка СВОЕЙ базы Хаба на сервере.
    /// </summary>
    public string RemoteFolderName { get; init; } = "hub-backups";


    /// <summary>
    /// Включать секреты в резервную копию.
    /// </summary>
    public bool IncludeSecrets { get; init; } = true;

    /// <summary>Приходить уведомление, если резервная копия не удалась.</summary>
    public bool NotifyOnFailure { get; init; } = true;

    /// <summary>Шифровать резервную копию паролем. Рекомендуется.</summary>
    public bool PasswordProtected { get; init; }
}
