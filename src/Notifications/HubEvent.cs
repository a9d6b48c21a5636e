namespace BackupManager.Hub.Notifications;

/// <summary>Вид события, на который подписан получатель. Хранится кодом
/// (<see cref="HubEvents.Code"/>) в перечне через запятую, а не числом.</summary>
public enum HubEvent
{
    Failure,
    Success,
    Silence,
    License,
    Service,
}
