/*
 * Lists the channels over which the hub can send notifications.
 */
namespace BackupManager.Hub.Notifications;

/// <summary>Канал уведомлений.</summary>
public enum HubChannel
{
    Telegram,
    Max,
    Email,
}
