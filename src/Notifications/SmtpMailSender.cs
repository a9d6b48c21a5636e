using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace BackupManager.Hub.Notifications;

/// <summary>
///     Отправляет письмо по SMTP: подключение (SSL или STARTTLS), вход на сервер и само письмо.
///     В сообщении об ошибке приводится всё, что ответил сервер.
/// </summary>
public sealed class SmtpMailSender
{
    private readonly ILogger<SmtpMailSender> _logger;

    public SmtpMailSender(ILogger<SmtpMailSender> logger)
    {
        _logger = logger;
    }

    /// <summary>
    ///     На что можно сослаться до любых переговоров: пустой сервер, неверный порт, адрес
    ///     отправителя и вход без пароля. Такая проверка не выходит в сеть.
    /// </summary>
    public static string? OptionsProblem(SmtpOptions options)
    {
        // Checks run in order, and only the first problem found is reported.
        if (string.IsNullOrWhiteSpace(options.Host)) return "Не указан сервер исходящей почты (SMTP).";
        if (options.Port is < 1 or > 65535)
            return $"Порт почтового сервера {options.Port} вне диапазона 1–65535.";
        var sender = ChannelNames.AddressProblem(HubChannel.Email, options.From);
        if (sender is not null) return "Адрес отправителя: " + sender;
        // A whitespace-only password passes this check. A password without a username is allowed
        // and ignored, because login is skipped then.
        if (!string.IsNullOrWhiteSpace(options.Username) && string.IsNullOrEmpty(options.Password))
            return $"Для входа «{options.Username}» не сохранён пароль почты.";
        return null;
    }

    /// <summary>
    ///     Переговоры и письмо. Сбой связи возвращает результат с повтором, окончательный отказ
    ///     сервера — результат без повтора.
    /// </summary>
    public async Task<DeliveryResult> SendAsync(
        SmtpOptions options,
        string to,
        string subject,
        string body,
        CancellationToken cancellationToken)
    {
        // Bad settings end as Failed rather than Retry, because waiting cannot fix a
        // configuration.
        var invalid = OptionsProblem(options);
        if (invalid is not null) return DeliveryResult.Failed(invalid);

        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(options.FromName ?? string.Empty, options.From!.Trim()));
        // MailboxAddress.Parse throws on a malformed recipient. This line sits outside the try, so
        // that exception reaches the caller instead of becoming a DeliveryResult.
        message.To.Add(MailboxAddress.Parse(to.Trim()));
        message.Subject = subject;
        message.Body = new TextPart("plain") { Text = body };

        var where = $"{options.Host}:{options.Port} ({options.Security})";
        using var client = new SmtpClient();
        // Timeout is in milliseconds and clamped to 1 s–10 min. A zero TimeSpan gives 1000, and 30
        // s gives 30000.
        client.Timeout = (int)Math.Clamp(options.Timeout.TotalMilliseconds, 1000, 600000);

        // Anything not matched below, including cancellation by the caller's token, propagates out
        // of this method.
        try
        {
            await client.ConnectAsync(options.Host.Trim(), options.Port, Socket(options.Security),
                cancellationToken);
            // Login happens only when a username is set. Otherwise the server is used without
            // authentication.
            if (!string.IsNullOrWhiteSpace(options.Username))
                await client.AuthenticateAsync(options.Username.Trim(), options.Password ?? string.Empty,
                    cancellationToken);

            await client.SendAsync(message, cancellationToken);
            await client.DisconnectAsync(true, cancellationToken);
            return DeliveryResult.Delivered;
        }
        catch (AuthenticationException exception)
        {
            // Login refusals are final, because repeating with the same credentials gets the same
            // answer.
            var detail = $"Сервер {where} не принял вход «{options.Username}»: {exception.Message}. " +
                         "Для Яндекса и Mail.ru нужен пароль приложения, а не пароль от ящика.";
            _logger.LogError(exception, "Письмо на {To} не отправлено: {Error}", to, detail);
            return DeliveryResult.Failed(detail);
        }
        catch (SmtpCommandException exception)
        {
            // 5xx повторять бессмысленно: сервер уже сказал, что с этим письмом не так. А 4xx —
            // «попробуйте позже», такое письмо повторяется.
            var detail = $"Сервер {where} ответил {(int)exception.StatusCode} ({exception.StatusCode}, " +
                         $"{exception.ErrorCode}): {exception.Message}" +
                         (exception.Mailbox is null ? string.Empty : " — адрес " + exception.Mailbox.Address);
            // For example, 550 ends as Failed while 421 or 451 ends as Retry.
            if ((int)exception.StatusCode >= 500)
            {
                _logger.LogError(exception, "Письмо на {To} отвергнуто и повторяться не будет: {Error}", to,
                    detail);
                return DeliveryResult.Failed(detail);
            }

            _logger.LogWarning(exception, "Письмо на {To} временно не принято, будет повторено: {Error}", to,
                detail);
            return DeliveryResult.Retry(detail);
        }
        catch (SslHandshakeException exception)
        {
            // Неверный вид защиты: на 465 нужно «SSL сразу», а не STARTTLS — иначе соединение
            // обрывается без единого слова от сервера.
            var detail = $"Шифрованное соединение с {where} не установлено: {exception.Message}. " +
                         "Проверьте порт и вид защиты: 465 — SSL, 587 — STARTTLS.";
            _logger.LogError(exception, "Письмо на {To} не отправлено: {Error}", to, detail);
            // Handshake failures are final, because they come from the port and security settings.
            return DeliveryResult.Failed(detail);
        }
        catch (NotSupportedException exception)
        {
            // Final: the server lacks a capability the settings ask for, and retrying will not add
            // it.
            var detail = "Сервер " + where + " не поддерживает запрошенное: " + exception.Message;
            _logger.LogError(exception, "Письмо на {To} не отправлено: {Error}", to, detail);
            return DeliveryResult.Failed(detail);
        }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException
                                                  or IOException
                                                  or SmtpProtocolException
                                                  or ServiceNotConnectedException
                                                  or TimeoutException
                                          || exception is OperationCanceledException
                                          && !cancellationToken.IsCancellationRequested)
        {
            // Сервер не ответил, сброшено соединение, таймаут переговоров: письмо повторится.
            var detail = $"Связь с почтовым сервером {where} не удалась: " +
                         $"{exception.GetType().Name}: {exception.Message}";
            // This branch also covers OperationCanceledException when the caller's token is not
            // cancelled, which means an internal timeout rather than a shutdown.
            _logger.LogWarning(exception, "Письмо на {To} не отправлено, будет повторено: {Error}", to, detail);
            return DeliveryResult.Retry(detail);
        }
    }

    /// <summary>Тема письма: первая строка текста без признака состояния, иначе — «Уведомление».</summary>
    public static string SubjectOf(string text, string prefix)
    {
        // Splitting on '\n' and trimming also drops a trailing '\r'. "⚠️ Backup failed\n…" with
        // prefix "Hub" gives "Hub: Backup failed".
        var firstLine = text.Split('\n', 2)[0].Trim();
        // Признак состояния («⚠️ …») в начале строки в тему не попадает.
        var start = 0;
        while (start < firstLine.Length && !char.IsLetterOrDigit(firstLine[start])) start++;
        var subject = firstLine[start..].Trim();
        if (subject.Length == 0) subject = "Уведомление";
        // The 200-character limit includes the prefix and ": ".
        return TelegramDelivery.Shorten(prefix + ": " + subject, 200);
    }

    /// <summary>
    /// Any value other than the two TLS modes connects with no encryption at all.
    /// </summary>
    private static SecureSocketOptions Socket(MailSecurity security)
    {
        return security switch
        {
            MailSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
            MailSecurity.StartTls => SecureSocketOptions.StartTls,
            _ => SecureSocketOptions.None
        };
    }
}
