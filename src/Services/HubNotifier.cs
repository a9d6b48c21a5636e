/*
 * Decides who hears about each Hub event and delivers the text through Telegram, Max or e-mail.
 * The public Notify and Announce methods build a message and pass it with an event kind and client
 * to SendAsync, which filters recipients by enablement, chosen events and client scope (or the
 * admin flag for licence and service messages), groups them by channel, checks the channel's own
 * switches and gets a sender from ChannelAsync. Each send goes through SendOneAsync; a RetryLater
 * result is stored in the repository queue, and RetryQueuedAsync later resends due rows,
 * postponing them with growing pauses or deleting them once delivered or finally failed.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Notifications;
using BackupManager.Hub.Web;
using BackupManager.Infrastructure.Notifications;

namespace BackupManager.Hub.Services;

/// <summary>
/// Пишет получателям центра в Telegram, Max и на почту: каждому — о его клиентах и о тех видах
/// событий, что он выбрал, и только по каналам, которые включены. Служебные сообщения и лицензия
/// центра идут одним администраторам. Не ушедшее из-за сбоя связи ложится в очередь
/// outgoing_messages и повторяется фоновым опросом (<see cref="RetryQueuedAsync"/>).
/// </summary>
public sealed class HubNotifier(
    HubSettingsRepository settingsRepository,
    HubRepository repository,
    ISecretStore secrets,
    TelegramTransport transport,
    MaxBotClient max,
    SmtpMailSender mail,
    TimeProvider timeProvider,
    ILogger<HubNotifier> logger)
{
    /// <summary>The same failure of a job is not announced again sooner than this.</summary>
    private static readonly TimeSpan FailureRepeat = TimeSpan.FromDays(1);

    /// <summary>A queued message not delivered within this time is dropped.</summary>
    private static readonly TimeSpan QueueLifetime = TimeSpan.FromDays(1);

    /// <summary>
    /// A channel-neutral send: ChannelAsync binds tokens and settings into one of these, so
    /// SendAsync, SendTestAsync and RetryQueuedAsync treat all channels alike.
    /// </summary>
    private delegate Task<DeliveryResult> Sender(string address, string text, CancellationToken cancellationToken);

    /// <summary>
    /// Входит ли клиент в круг получателя: пустой перечень — все клиенты, иначе имена через запятую
    /// или точку с запятой, сравниваемые по ключу клиента (регистр и пробелы не важны).
    /// </summary>
    public static bool Matches(string? scope, string? clientName) =>
        string.IsNullOrWhiteSpace(scope)
        || scope.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(name => ClientKey.Normalize(name) is { } key && key == ClientKey.Normalize(clientName));

    /// <summary>Новый отчёт: сбой — сразу (одинаковый сбой задания не чаще раза в сутки), успех — тем, кто его ждёт.</summary>
    public async Task NotifyAboutReportAsync(BackupReport report, HubSettings settings, CancellationToken cancellationToken)
    {
        // The shown client falls back to the machine name when the report names no client, while
        // the key is built from both names.
        var client = string.IsNullOrWhiteSpace(report.ClientName) ? report.MachineName : report.ClientName;
        var clientKey = HubRepository.KeyFor(report.ClientName, report.MachineName);
        var where = $"{client} / {report.MachineName}" + (report.JobName is null ? string.Empty : "\nЗадание: " + report.JobName);

        // Miss and Heartbeat reports always take the problem path whatever their status; any other
        // report takes it only for a warning, failure, interruption or failed preflight.
        if (report.Kind is not (ReportKind.Miss or ReportKind.Heartbeat)
            && report.Status is not (BackupStatus.Warning or BackupStatus.Failed or BackupStatus.Interrupted or BackupStatus.PreflightFailed))
        {
            // Of the remaining reports only a backup run with a status announces success; the
            // others end here without a message.
            if (report.Kind != ReportKind.BackupRun || report.Status is null)
            {
                return;
            }

            // A good copy lifts the job's failure marks: its next failure is announced at once.
            await repository.ClearFailureAlertsAsync(clientKey, report.JobName, cancellationToken);
            await SendAsync(HubEvent.Success, client,
                $"✅ Копия сделана: {where}\nАрхив: {HubFormat.Size(report.ArchiveSizeBytes)}", settings, cancellationToken);
            return;
        }

        // The reason is the error text, else the first warning, else a fixed phrase.
        var reason = report.ErrorMessage ?? report.Warnings?.FirstOrDefault() ?? "причина не указана";
        var title = report.Kind switch
        {
            ReportKind.Miss => "⏰ Копия по расписанию не сделана",
            ReportKind.Heartbeat => "⚠️ Программа сообщает о неполадке",
            _ => report.Status == BackupStatus.Warning ? "⚠️ Копия с предупреждениями" : "❌ Сбой копии",
        };
        var now = timeProvider.GetUtcNow();
        // The alert key joins client, job, kind, status and reason, so a different reason or
        // status counts as a new failure; the repository gets the key with a cutoff one day back
        // and decides whether this alert is sent.
        if (await repository.TakeFailureAlertAsync($"{clientKey}|{report.JobName}|{report.Kind}|{report.Status}|{reason}",
                clientKey, report.JobName, now, now - FailureRepeat, cancellationToken))
        {
            await SendAsync(HubEvent.Failure, client, $"{title}: {where}\n{reason}", settings, cancellationToken);
        }
    }

    /// <summary>
    /// Service messages pass null as the client, so they reach admin recipients only, whatever
    /// their client lists.
    /// </summary>
    public Task NotifyAboutNewMachineAsync(ClientIdentityRequest request, HubSettings settings, CancellationToken cancellationToken) =>
        SendAsync(HubEvent.Service, null,
            $"🆕 Новый компьютер «{request.MachineName}» клиента «{request.ClientName ?? "без клиента"}» получил паспорт центра.",
            settings, cancellationToken);

    public Task NotifyAboutNewClientOnMachineAsync(BackupReport report, MachineRow owner, HubSettings settings, CancellationToken cancellationToken) =>
        SendAsync(HubEvent.Service, null,
            $"🆕 Компьютер «{owner.MachineName}» (клиент «{owner.ClientName ?? "без клиента"}») прислал отчёт за нового клиента " +
            $"«{report.ClientName}»: клиент привязан к этому компьютеру.",
            settings, cancellationToken);

    public Task NotifyAboutRejectedAsync(string? client, string? machine, string? reason, HubSettings settings, CancellationToken cancellationToken) =>
        SendAsync(HubEvent.Service, null,
            $"⛔ Файл от компьютера «{machine ?? "неизвестного"}» (клиент «{client ?? "не указан"}») не принят: {reason ?? "причина не указана"}.\n" +
            "Он отложен на хранилище, список — в «Отчётах» центра.",
            settings, cancellationToken);

    /// <summary>Сообщает о нескольких отчётах сразу, с текущими настройками центра.</summary>
    public async Task NotifyBackupsAsync(IReadOnlyCollection<BackupReport> reports, CancellationToken cancellationToken)
    {
        if (reports.Count == 0)
        {
            return;
        }
        // Settings are read once for the whole batch.
        var settings = await settingsRepository.GetAsync(cancellationToken);
        foreach (var report in reports)
        {
            await NotifyAboutReportAsync(report, settings, cancellationToken);
        }
    }

    /// <summary>Клиенты, от которых нет отчётов дольше положенного.</summary>
    public async Task NotifyAboutSilenceAsync(IReadOnlyList<string> clients, HubSettings settings, CancellationToken cancellationToken)
    {
        foreach (var client in clients)
        {
            // Each silent client is a separate message, sent to recipients whose scope includes
            // that client.
            await SendAsync(HubEvent.Silence, client,
                $"🔕 Клиент «{client}» молчит: отчётов нет дольше, чем положено по его расписанию.\n" +
                "Проверьте, включён ли компьютер и работает ли на нём программа.", settings, cancellationToken);
        }
    }

    /// <summary>Сообщение о лицензии центра — администраторам.</summary>
    public Task NotifyAboutLicenseAsync(string text, HubSettings settings, CancellationToken cancellationToken) =>
        SendAsync(HubEvent.License, null, text, settings, cancellationToken);

    /// <summary>Служебное сообщение самого центра — администраторам.</summary>
    public Task AnnounceAsync(string text, HubSettings settings, CancellationToken cancellationToken) =>
        SendAsync(HubEvent.Service, null, text, settings, cancellationToken);

    /// <summary>Пробное сообщение всем включённым получателям канала, сразу, без очереди.</summary>
    public async Task<TestSendResult> SendTestAsync(HubChannel channel, HubSettings settings, CancellationToken cancellationToken)
    {
        // The test uses the same channel setup as real sends but skips ChannelWants and the queue,
        // so a switched-off event kind does not block it.
        var (send, problem) = await ChannelAsync(channel, settings, cancellationToken);
        if (send is null)
        {
            return new TestSendResult(0, 0, [], problem!);
        }

        // Only enabled recipients of this channel are tried; their event choices and client lists
        // are ignored.
        var recipients = (await repository.GetRecipientsAsync(cancellationToken))
            .Where(r => r.Channel == channel && r.Enabled != 0).ToList();
        if (recipients.Count == 0)
        {
            return new TestSendResult(0, 0, [], "в этом канале нет включённых получателей — добавьте их ниже");
        }

        var text = $"🔔 Пробное сообщение центра отчётов: канал «{ChannelNames.Title(channel)}» работает.";
        var errors = new List<string>();
        foreach (var recipient in recipients)
        {
            var result = await SendOneAsync(send, recipient.ChatId, text, cancellationToken);
            if (result.Outcome != DeliveryOutcome.Delivered)
            {
                errors.Add($"{recipient.Title} ({recipient.ChatId}): {result.Error}");
            }
        }
        // Success reports delivered and total counts with no problem; each failed recipient adds
        // one line with its title, chat ID and error.
        return new TestSendResult(recipients.Count - errors.Count, recipients.Count, errors, null!);
    }

    /// <summary>
    /// Повторяет сообщения очереди, срок которых подошёл. Сообщения старше суток и сообщения
    /// удалённым получателям выбрасываются. Возвращает число доставленных.
    /// </summary>
    public async Task<int> RetryQueuedAsync(HubSettings settings, CancellationToken cancellationToken)
    {
        var now = timeProvider.GetUtcNow();
        // Expired rows are removed first so the due list never includes them.
        var dropped = await repository.DropStaleMessagesAsync(now - QueueLifetime, cancellationToken);
        if (dropped > 0)
        {
            logger.LogWarning("Из очереди выброшено недоставленных сообщений: {Count}", dropped);
        }
        var due = await repository.GetDueMessagesAsync(now, cancellationToken);

        var delivered = 0;
        // Senders are cached per channel code for the round, so secrets are read once per channel;
        // a null entry is cached too and skips that channel's later messages.
        var senders = new Dictionary<string, Sender?>(StringComparer.Ordinal);
        foreach (var message in due)
        {
            if (!senders.TryGetValue(message.ChannelCode, out var send))
            {
                senders[message.ChannelCode] = send = (await ChannelAsync(ChannelNames.Parse(message.ChannelCode), settings, cancellationToken)).Send;
            }
            // A switched-off channel keeps its messages until they expire.
            if (send is null)
            {
                continue;
            }

            var result = await SendOneAsync(send, message.ChatId, message.Text, cancellationToken);
            if (result.Outcome == DeliveryOutcome.RetryLater)
            {
                // The next pause is computed for the attempt count plus one: Pause doubles from 2
                // minutes, so attempts 1, 2 and 3 give 2, 4 and 8 minutes and 6 or more give 64,
                // capped at 60, unless the server named its own pause.
                await repository.PostponeMessageAsync(message.Id,
                    timeProvider.GetUtcNow() + Pause(result, message.Attempts + 1), result.Error, cancellationToken);
                continue;
            }

            // Delivered and finally failed messages both leave the queue; only the failure is
            // logged.
            await repository.DeleteMessageAsync(message.Id, cancellationToken);
            if (result.Outcome == DeliveryOutcome.Delivered)
            {
                delivered++;
            }
            else
            {
                logger.LogWarning("Сообщение из очереди получателю {Address} не доставлено и выброшено: {Error}", message.ChatId, result.Error);
            }
        }
        return delivered;
    }

    /// <summary>
    /// Sends to every enabled recipient who wants this kind of event about this client, through the
    /// channels that are on and want it; a send that may succeed later is queued.
    /// </summary>
    private async Task SendAsync(HubEvent kind, string? client, string text, HubSettings settings, CancellationToken cancellationToken)
    {
        // Licence and service events go to admin recipients regardless of client lists; all other
        // kinds go to recipients whose list matches the client.
        var recipients = (await repository.GetRecipientsAsync(cancellationToken))
            .Where(r => r.Enabled != 0 && HubEvents.Wants(r.EventsCsv, kind)
                        && (kind is HubEvent.License or HubEvent.Service ? r.Admin != 0 : Matches(r.ClientsCsv, client)))
            .ToList();

        foreach (var group in recipients.GroupBy(r => r.Channel))
        {
            // A channel whose switch for this kind is off is skipped before its secret is read.
            if (!ChannelWants(group.Key, kind, settings))
            {
                continue;
            }
            // The sender is built once per channel group, not per recipient.
            var (send, problem) = await ChannelAsync(group.Key, settings, cancellationToken);
            if (send is null)
            {
                logger.LogWarning("Сообщение в канал {Channel} не отправлено: {Problem}", ChannelNames.Title(group.Key), problem);
                continue;
            }

            foreach (var recipient in group)
            {
                // Only RetryLater results are queued; a delivered or finally failed send leaves
                // nothing behind.
                var result = await SendOneAsync(send, recipient.ChatId, text, cancellationToken);
                if (result.Outcome != DeliveryOutcome.RetryLater)
                {
                    continue;
                }
                var now = timeProvider.GetUtcNow();
                // The first queued try waits Pause(result, 1): the server's own RetryAfter if
                // given, else 2 minutes.
                await repository.QueueMessageAsync(group.Key, recipient.ChatId, text, now, now + Pause(result, 1),
                    result.Error, cancellationToken);
            }
        }
    }

    /// <summary>The channel's own switches for success, failure and silence; other kinds always pass.</summary>
    private static bool ChannelWants(HubChannel channel, HubEvent kind, HubSettings settings)
    {
        // E-mail is the fallback arm, so any channel other than Telegram and Max reads the e-mail
        // switches.
        var (success, failure, silence) = channel switch
        {
            HubChannel.Telegram => (settings.Telegram.NotifyOnSuccess, settings.Telegram.NotifyOnFailure, settings.Telegram.NotifyOnSilence),
            HubChannel.Max => (settings.Max.NotifyOnSuccess, settings.Max.NotifyOnFailure, settings.Max.NotifyOnSilence),
            _ => (settings.Email.NotifyOnSuccess, settings.Email.NotifyOnFailure, settings.Email.NotifyOnSilence),
        };
        // Licence and service kinds pass regardless of the channel's switches.
        return kind switch
        {
            HubEvent.Success => success,
            HubEvent.Failure => failure,
            HubEvent.Silence => silence,
            _ => true,
        };
    }

    /// <summary>How to send through the channel, or why it cannot send (off, no token, bad settings).</summary>
    private async Task<(Sender? Send, string? Problem)> ChannelAsync(HubChannel channel, HubSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            switch (channel)
            {
                case HubChannel.Telegram:
                {
                    var telegram = settings.Telegram;
                    if (!telegram.Enabled)
                    {
                        return (null, "канал выключен в настройках");
                    }
                    // SecretAsync returns null for a blank secret, so a saved but empty token
                    // reads as not saved.
                    var token = await SecretAsync(telegram.BotTokenSecretId, "Токен бота Telegram", cancellationToken);
                    if (token is null)
                    {
                        return (null, "токен бота Telegram не сохранён");
                    }
                    // The lambda captures the token and settings read now, so later setting
                    // changes do not affect a sender already built.
                    return ((address, text, ct) => TelegramDelivery.SendAsync(transport, telegram.ApiBaseUrl,
                        telegram.ApiCertificateThumbprint, token, address, text, telegram.SendTimeout, logger, ct), null);
                }
                case HubChannel.Max:
                {
                    var settingsMax = settings.Max;
                    if (!settingsMax.Enabled)
                    {
                        return (null, "канал выключен в настройках");
                    }
                    var token = await SecretAsync(settingsMax.TokenSecretId, "Токен бота Max", cancellationToken);
                    if (token is null)
                    {
                        return (null, "токен бота Max не сохранён");
                    }
                    return ((address, text, ct) => max.SendAsync(settingsMax.ApiBaseUrl, settingsMax.ApiCertificateThumbprint,
                        token, address, text, settingsMax.SendTimeout, ct), null);
                }
                default:
                {
                    var email = settings.Email;
                    if (!email.Enabled)
                    {
                        return (null, "канал выключен в настройках");
                    }
                    // E-mail has no separate token check: the password, possibly null, goes into
                    // the options, and OptionsProblem decides whether they can be used.
                    var options = email.ToOptions(await SecretAsync(email.PasswordSecretId, "Пароль почты", cancellationToken));
                    if (SmtpMailSender.OptionsProblem(options) is { } problem)
                    {
                        return (null, problem);
                    }
                    return ((address, text, ct) => mail.SendAsync(options, address,
                        SmtpMailSender.SubjectOf(text, "Центр отчётов"), text, ct), null);
                }
            }
        }
        catch (ConfigurationException exception)
        {
            // A ConfigurationException from reading a secret or building options becomes the
            // channel's problem text instead of escaping.
            return (null, exception.UserMessage);
        }
    }

    private async Task<string?> SecretAsync(string secretId, string purpose, CancellationToken cancellationToken)
    {
        // The secret ID passes through NotificationSecrets.EnsureHub with a purpose label before
        // the lookup, and the value is trimmed.
        var value = await secrets.GetAsync(NotificationSecrets.EnsureHub(secretId, purpose), cancellationToken);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>One send; an unexpected exception (a malformed address) is a final failure, not a crash of the round.</summary>
    private async Task<DeliveryResult> SendOneAsync(Sender send, string address, string text, CancellationToken cancellationToken)
    {
        // The filter lets a cancellation of the caller's own token propagate; any other exception,
        // including a cancellation not caused by that token, becomes a Failed result, which is
        // never queued.
        try
        {
            return await send(address, text, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(exception, "Сообщение получателю {Address} не отправлено", address);
            // The exception is turned into error text by TelegramDelivery.Describe for every
            // channel.
            return DeliveryResult.Failed(TelegramDelivery.Describe(exception));
        }
    }

    /// <summary>The server's own pause, else 2, 4, 8 … minutes, at most an hour.</summary>
    private static TimeSpan Pause(DeliveryResult result, long attempts) =>
        result.RetryAfter > TimeSpan.Zero ? result.RetryAfter : TimeSpan.FromMinutes(Math.Min(60, 1L << (int)Math.Min(attempts, 6)));
}
