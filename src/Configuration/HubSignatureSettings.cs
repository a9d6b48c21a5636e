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
