using System.Text.Json;

namespace BackupManager.Infrastructure.Notifications;

/// <summary>A Bot API answer: <paramref name="Result"/> when <paramref name="Ok"/>, else Telegram's description and error code.</summary>
public sealed record TelegramApiResponse(bool Ok, string Description, int? ErrorCode, JsonElement Result);
