namespace BackupManager.Hub.Configuration;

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
