namespace BackupManager.Hub.Notifications;

/// <summary>Канал уведомлений. Telegram — нулевой: бот сравнивает канал получателя с 0.</summary>
public enum HubChannel
{
    Telegram,
    Max,
    Email,
}
