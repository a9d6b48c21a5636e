using System.Text.RegularExpressions;
using BackupManager.Core.Errors;
using BackupManager.Infrastructure.Notifications;

namespace BackupManager.Hub.Notifications;

/// <summary>
///     Отправка сообщения в Telegram: ход переговоров один для уведомления панели
///     (<see cref="TelegramNotifier" />) и для ответа в чат (<see cref="TelegramBotControl" />).
/// </summary>
public static class TelegramDelivery
{
    /// <summary>Telegram принимает до 4096 символов в одном сообщении — длиннее он просто отвергает.</summary>
    public const int MaxTextLength = 4096;

    /// <summary>
    ///     Отправляет сообщение в чат. Отвержения Telegram здесь же делятся на две кучки: просьба
    ///     подождать (429) и временный провал повторяются, а неверный запрос или чат, который бот
    ///     покинул, — ждут исправления. Исключения, кроме отмены, наружу не выходят.
    /// </summary>
    public static async Task<DeliveryResult> SendAsync(
        TelegramTransport transport,
        string? baseUrl,
        string? certificateThumbprint,
        string? token,
        string chatId,
        string text,
        TimeSpan timeout,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        try
        {
            // A null base URL is passed as empty, and the text is cut to 4096 characters before
            // sending.
            var result = await transport.CallAsync(baseUrl ?? string.Empty, certificateThumbprint, token,
                "sendMessage", new { chat_id = chatId, text = Shorten(text, MaxTextLength), disable_web_page_preview = true },
                timeout, cancellationToken);
            if (result.Ok) return DeliveryResult.Delivered;

            var detail = $"Telegram ответил: {result.Description} (код {result.ErrorCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "нет"})";
            if (result.ErrorCode == 429)
            {
                // Telegram просит подождать: раньше повтор бы только добавил отказов.
                var wait = Regex.Match(result.Description, "retry after (\\d+)");
                // "retry after 17" gives a 17 s delay, and a description without it gives 30 s. A
                // number too large for int throws, and that exception ends in the generic Retry
                // below without a delay.
                var seconds = wait.Success
                    ? int.Parse(wait.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                    : 30;
                logger.LogWarning("Telegram просит подождать {Seconds} с перед сообщением в чат {ChatId}",
                    seconds, chatId);
                return DeliveryResult.Retry(detail, TimeSpan.FromSeconds(seconds));
            }

            // 4xx (кроме 429) — ошибка запроса: повтор того же бессмысленен, пока не исправят.
            if (result.ErrorCode is >= 400 and < 500)
            {
                logger.LogWarning("Сообщение в чат {ChatId} не доставлено и повторяться не будет: {Error}",
                    chatId, detail);
                return DeliveryResult.Failed(detail);
            }

            // Everything else, including 5xx and a missing error code, is retried.
            logger.LogWarning("Сообщение в чат {ChatId} не доставлено, будет повторено: {Error}",
                chatId, detail);
            return DeliveryResult.Retry(detail);
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                          || !cancellationToken.IsCancellationRequested)
        {
            // Every exception except cancellation by the caller's own token becomes Retry, so
            // network faults never escape.
            logger.LogWarning(exception, "Сообщение в чат Telegram {ChatId} не отправлено, будет повторено",
                chatId);
            return DeliveryResult.Retry(Describe(exception));
        }
    }

    /// <summary>Описание исключения: для собственных — сообщение и технические подробности в скобках.</summary>
    public static string Describe(Exception exception)
    {
        return exception is BackupManagerException own
            ? own.UserMessage + " (" + own.TechnicalDetails + ")"
            : exception.GetType().Name + ": " + exception.Message;
    }

    public static string Shorten(string text, int limit)
    {
        // limit - 1 characters plus "…" keeps the result at exactly limit. For example, 5000
        // characters with limit 4096 gives 4095 + "…". Length counts UTF-16 units, and limit must
        // be at least 1 for longer text.
        return text.Length <= limit ? text : text[..(limit - 1)] + "…";
    }
}
