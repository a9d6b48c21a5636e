namespace BackupManager.Hub.Notifications;

/// <summary>
///     Чат, откуда бот принял сообщение: по нему панель определяет канал и аккаунт отправителя.
/// </summary>
public sealed record BotChat(HubChannel Channel, string Address, string? Title, string? UserName, string? LastText);
