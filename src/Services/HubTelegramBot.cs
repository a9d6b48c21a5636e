/*
 * Runs the hub's Telegram bot in long-polling mode: it reads new messages with getUpdates, stores
 * each chat it sees, and answers slash commands with summaries built from hub data. A caller gets
 * the token with GetTokenAsync and passes it to EnsureMenuAsync and PollOnceAsync. PollOnceAsync
 * reads the stored cursor, hands each update to HandleUpdateAsync, then saves the cursor past that
 * update. HandleUpdateAsync records the chat, asks AnswerAsync for a reply and sends it.
 * AnswerAsync checks that the chat is an enabled recipient and limits each summary to that
 * recipient's clients scope. Shared state is Health, the menu key and the per-chat timestamps of
 * replies to unknown chats.
 */
using System.Collections.Concurrent;
using System.Globalization;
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
/// Bot the hub answers in Telegram: status, problems, silent machines, licence.
///
/// Only an enabled Telegram recipient gets an answer, and only within that chat's
/// clients scope, checked with the same predicate <see cref="HubNotifier"/> uses.
///
/// The bot runs in long-polling, so an update stream and a webhook are mutually
/// exclusive. The cursor keeps the last processed update, so an old message is
/// not answered twice.
/// </summary>
public sealed class HubTelegramBot
{
    /// <summary>How the bot is doing, for the hub pages.</summary>
    public BotHealth Health { get; } = new();

    private readonly TelegramTransport _transport;
    private readonly ISecretStore _secrets;
    private readonly HubRepository _repository;
    private readonly HubBotRepository _bots;
    private readonly HubLicenseService _license;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HubTelegramBot> _logger;

    /// <summary>
    /// Maps a chat id, compared ordinally, to the last time that unknown chat was sent the "not
    /// connected" reply; AnswerAsync reads and writes it to throttle those replies.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _strangers = new(StringComparer.Ordinal);

    /// <summary>
    /// Minimum gap between two "not connected" replies to the same unknown chat.
    /// </summary>
    private static readonly TimeSpan StrangerReplyInterval = TimeSpan.FromMinutes(10);

    public HubTelegramBot(
        TelegramTransport transport,
        ISecretStore secrets,
        HubRepository repository,
        HubBotRepository bots,
        HubLicenseService license,
        TimeProvider timeProvider,
        ILogger<HubTelegramBot> logger)
    {
        _transport = transport;
        _secrets = secrets;
        _repository = repository;
        _bots = bots;
        _license = license;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>The commands shown in the bot menu.</summary>
    public static readonly IReadOnlyList<(string Command, string Description)> Commands =
    [
        ("status", "Сводка: клиенты, сбои, молчащие, лицензия"),
        ("problems", "Сбои и предупреждения за сутки"),
        ("silent", "Молчащие компьютеры"),
        ("help", "Что умеет бот")
    ];

    /// <summary>Problems listed per answer.</summary>
    public const int ProblemLimit = 10;

    public async Task<string?> GetTokenAsync(HubSettings settings, CancellationToken cancellationToken)
    {
        // The secret id comes from the Telegram settings and passes through
        // NotificationSecrets.EnsureHub before the store lookup.
        var secretId = NotificationSecrets.EnsureHub(settings.Telegram.BotTokenSecretId, "Токен бота Telegram");
        var token = await _secrets.GetAsync(secretId, cancellationToken);
        // A missing or whitespace-only secret gives null; otherwise surrounding whitespace is
        // trimmed before the token is used in API calls.
        return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
    }

    /// <summary>
    /// Publishes the command menu once per token, and removes it when answering is
    /// switched off. A failure is not cached, so it is retried on the next poll.
    /// </summary>
    public async Task EnsureMenuAsync(HubSettings settings, string token, CancellationToken cancellationToken)
    {
        // The key pairs a token fingerprint with the enabled flag, shaped like "<12 hex
        // chars>|True". A new token or a toggled flag gives a new key and the menu is applied
        // again, while repeated calls with the same pair return without any API call.
        var key = $"{Fingerprint(token)}|{settings.Telegram.CommandsEnabled}";
        if (key == _menuAppliedFor)
        {
            return;
        }

        var method = settings.Telegram.CommandsEnabled
            ? "setMyCommands"
            : "deleteMyCommands";
        // Turning answers off sends deleteMyCommands with an empty object, so the menu disappears
        // from the chat instead of listing commands that would not be answered.
        object payload = settings.Telegram.CommandsEnabled
            ? new { commands = Commands.Select(c => new { command = c.Command, description = c.Description }).ToArray() }
            : new { };

        var response = await _transport.CallAsync(
            settings.Telegram.ApiBaseUrl,
            settings.Telegram.ApiCertificateThumbprint,
            token,
            method,
            payload,
            settings.Telegram.SendTimeout,
            cancellationToken);

        // The exception is thrown before the key is stored, so the next call tries the same
        // request again.
        if (!response.Ok)
        {
            throw new BackupManagerException(
                ErrorCategory.Network,
                "Меню команд бота не выставлено.",
                $"{method}: Telegram ответил {response.Description} (код {response.ErrorCode?.ToString(CultureInfo.InvariantCulture) ?? "нет"}).");
        }

        // Stored only after Telegram confirmed the change; Health then notes the menu state and,
        // if no poll has run yet, counts this call as contact.
        _menuAppliedFor = key;
        Health.MenuApplied(settings.Telegram.CommandsEnabled, _timeProvider.GetUtcNow());
        _logger.LogInformation(
            settings.Telegram.CommandsEnabled
                ? "Меню команд бота выставлено: {Commands}"
                : "Меню команд бота убрано: ответы на команды выключены ({Commands})",
            string.Join(", ", Commands.Select(c => "/" + c.Command)));
    }

    /// <summary>
    /// One long-poll pass: waits up to <paramref name="wait"/> for new messages,
    /// answers them, advances the cursor. Returns how many updates were taken.
    /// </summary>
    public async Task<int> PollOnceAsync(HubSettings settings, string token, TimeSpan wait, CancellationToken cancellationToken)
    {
        var cursor = await _bots.GetCursorAsync(HubChannel.Telegram, cancellationToken);
        // A missing or non-numeric cursor gives a null offset, so Telegram chooses where the
        // update list starts.
        long? fromUpdateId = long.TryParse(cursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;

        // The saved cursor is always the last handled update_id plus one. Sending it as offset
        // means Telegram leaves out every update already handled. The wait is cut to whole
        // seconds: 25.9 seconds becomes 25.
        var response = await _transport.CallAsync(
            settings.Telegram.ApiBaseUrl,
            settings.Telegram.ApiCertificateThumbprint,
            token,
            "getUpdates",
            new
            {
                offset = fromUpdateId,
                // Telegram long-polls for this many seconds itself.
                timeout = (int)wait.TotalSeconds,
                limit = 50,

                // Only messages are answered.
                allowed_updates = new[] { "message" }
            },
            // HTTP ceiling has to be above the server-side poll, or the bot would
            // time itself out inside every single poll by design.
            wait + settings.Telegram.SendTimeout,
            cancellationToken);

        if (!response.Ok)
        {
            // Only a 401 is classed as an auth problem. A 409 or any other error is classed as a
            // network problem, even though the 409 text asks the user to act.
            var category = response.ErrorCode == 401
                ? ErrorCategory.Auth
                : ErrorCategory.Network;
            var reason = response.ErrorCode switch
            {
                401 => "Telegram не принял токен бота.",
                409 => "Этого бота уже опрашивает другая программа или у него задан webhook — центр не получает команды. Проверьте, что тот же токен не вписан в другой центр или панель лицензий, и снимите webhook (deleteWebhook).",
                _ => "Telegram не отдал новые сообщения бота."
            };

            throw new BackupManagerException(
                category,
                reason,
                $"getUpdates: {response.Description} (код {response.ErrorCode?.ToString(CultureInfo.InvariantCulture) ?? "нет"}).");
        }

        // Recorded only after an OK response, which also clears any earlier error in Health.
        Health.Polled(_timeProvider.GetUtcNow());

        // An OK response without an array is treated as no updates, and the cursor stays where it
        // is.
        if (response.Result.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return 0;
        }

        var handled = 0;
        foreach (var update in response.Result.EnumerateArray())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // An update without a numeric update_id is skipped and does not move the cursor.
            if (!update.TryGetProperty("update_id", out var idNode) || !idNode.TryGetInt64(out var updateId))
            {
                continue;
            }

            // A cancellation requested through this call's token ends the loop. Every other
            // exception is logged, including a cancellation that comes from somewhere else, so one
            // bad message does not stop the updates after it.
            try
            {
                await HandleUpdateAsync(update, settings, token, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Сообщение боту (обновление {UpdateId}) не обработано", updateId);
            }

            // Advance even when the answer failed — re-running a broken message
            // on every poll would loop forever and never reach the ones behind it.
            await _bots.SetCursorAsync(
                HubChannel.Telegram,
                (updateId + 1).ToString(CultureInfo.InvariantCulture),
                cancellationToken);
            // The count includes updates whose handling failed, because their cursor was still
            // moved forward.
            handled++;
        }

        return handled;
    }

    /// <summary>
    /// Processes one update. It quits quietly for anything that is not a message with a chat id,
    /// for messages from bots, and for an empty chat id.
    /// </summary>
    private async Task HandleUpdateAsync(
        System.Text.Json.JsonElement update,
        HubSettings settings,
        string token,
        CancellationToken cancellationToken)
    {
        if (!update.TryGetProperty("message", out var message) ||
            !message.TryGetProperty("chat", out var chat) ||
            !chat.TryGetProperty("id", out var chatIdNode))
        {
            return;
        }

        // Messages from bots are not answered.
        if (message.TryGetProperty("from", out var from) &&
            from.TryGetProperty("is_bot", out var isBot) &&
            isBot.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            return;
        }

        // A numeric chat id is written in invariant culture, so -100123 becomes "-100123". This
        // keeps it comparable with the recipients' ChatId strings in AnswerAsync.
        var chatId = chatIdNode.ValueKind == System.Text.Json.JsonValueKind.Number
            ? chatIdNode.GetInt64().ToString(CultureInfo.InvariantCulture)
            : chatIdNode.GetString() ?? string.Empty;
        if (chatId.Length == 0)
        {
            return;
        }

        // Stays null for messages without a text field, such as photos; AnswerAsync then returns
        // no reply.
        var text = Text(message, "text");

        // Who the chat is, and what its owner typed.
        var name = Text(chat, "title")
            ?? string.Join(' ', new[] { Text(chat, "first_name"), Text(chat, "last_name") }
                .Where(p => !string.IsNullOrWhiteSpace(p)));
        // The display name is the group title if there is one, otherwise the sender's first and
        // last names joined by a space. If both are blank, the chat id is used as the name.
        await _bots.RememberChatAsync(new BotChat(
            HubChannel.Telegram,
            chatId,
            string.IsNullOrWhiteSpace(name) ? chatId : name,
            Text(chat, "username"),
            text), cancellationToken);

        // Receiving is always recorded; only the answer is switched off.
        if (!settings.Telegram.CommandsEnabled)
        {
            return;
        }

        // AnswerAsync returns null for blank text, for throttled unknown chats and in no other
        // case, so HandleUpdateAsync sends nothing for those messages.
        var reply = await AnswerAsync(chatId, text, settings, cancellationToken);
        if (reply is null)
        {
            return;
        }

        var sent = await TelegramDelivery.SendAsync(
            _transport,
            settings.Telegram.ApiBaseUrl,
            settings.Telegram.ApiCertificateThumbprint,
            token,
            chatId,
            reply,
            settings.Telegram.SendTimeout,
            _logger,
            cancellationToken);

        // A failed send is only logged, so PollOnceAsync still moves the cursor past this message
        // and it is not retried.
        if (sent.Outcome != DeliveryOutcome.Delivered)
        {
            _logger.LogWarning("Ответ боту в чат {ChatId} не отправлен: {Error}", chatId, sent.Error);
        }
    }

    /// <summary>
    /// The reply for a chat, or null when there is nothing to say (a chat that is
    /// not in the recipients, an empty message).
    /// </summary>
    public async Task<string?> AnswerAsync(
        string chatId,
        string? text,
        HubSettings settings,
        CancellationToken cancellationToken)
    {
        // Blank text returns null before any repository read.
        if (string.IsNullOrWhiteSpace(text))
        {  return null; }

        var recipients = await _repository.GetRecipientsAsync(cancellationToken);
        // A chat counts as a recipient only if it is on the Telegram channel, is enabled and has
        // exactly the same ChatId string; if several rows match, the first one is used.
        var recipient = recipients.FirstOrDefault(r =>
            r.Channel == HubChannel.Telegram && r.Enabled != 0 && r.ChatId == chatId);

        if (recipient is null)
        {
            var now = _timeProvider.GetUtcNow();
            // The timestamp changes only when a reply is sent. With a reply at 12:00, a message at
            // 12:05 gets nothing and a message at 12:11 gets the reply again.
            if (_strangers.TryGetValue(chatId, out var last) && now - last < StrangerReplyInterval)
            {
                return null;
            }
            _strangers[chatId] = now;

            _logger.LogInformation("Боту написал чат {ChatId}, которого нет среди получателей", chatId);
            return BotTexts.NotConnected(chatId);
        }

        // Plain text that is not a command gives null and is answered with the help text. "start"
        // is handled the same way as "help".
        var command = ParseCommand(text);
        // The recipient's clients list is the scope for every summary below.
        var scope = recipient.ClientsCsv;

        return command switch
        {
            "status" => BotTexts.Status(await CollectStatusAsync(scope, settings, cancellationToken)),
            "problems" => BotTexts.Problems(await CollectProblemsAsync(scope, cancellationToken), ProblemLimit),
            "silent" => BotTexts.Silent(await CollectSilentAsync(scope, settings, cancellationToken)),
            "help" or "start" => BotTexts.Help(),
            null => BotTexts.Help(),
            _ => BotTexts.Unknown(command)
        };
    }

    /// <summary>
    /// "/status", "/status@MyBot", "/status данные" → "status"; anything that is
    /// not a command → null. The mention suffix is dropped.
    /// </summary>
    public static string? ParseCommand(string? text)
    {
        // "  /Status@MyBot now" is trimmed, loses the slash and becomes "Status@MyBot" after the
        // split. The mention is then cut off and the result is "status". A lone "/" gives an empty
        // string, not null, so AnswerAsync sends the unknown-command text for it.
        var trimmed = text?.Trim() ?? string.Empty;
        if (!trimmed.StartsWith('/'))
        {
            return null;
        }

        // A split limited to two parts keeps only the word after the slash; everything after the
        // first space, newline or tab is ignored.
        var token = trimmed[1..].Split([' ', '\n', '\t'], 2)[0];
        var at = token.IndexOf('@', StringComparison.Ordinal);
        if (at >= 0)
        {
            token = token[..at];
        }

        return token.ToLowerInvariant();
    }

    private async Task<BotStatus> CollectStatusAsync(
        string? scope,
        HubSettings settings,
        CancellationToken cancellationToken)
    {
        // One timestamp is taken for all silence checks, so every client in the summary is judged
        // against the same moment.
        var now = _timeProvider.GetUtcNow();

        var clients = (await _repository.GetClientsAsync(cancellationToken))
            .Where(c => HubNotifier.Matches(scope, c.ClientName))
            .ToList();

        var machines = (await _bots.GetMachinesSeenAsync(cancellationToken))
            .Count(m => HubNotifier.Matches(scope, m.ClientName));

        var license = await _license.TryGetStatusAsync(cancellationToken);
        // If the licence status cannot be read, a fixed message is shown instead. Otherwise a
        // licence problem is shown in place of the normal headline.
        var licenseLine = license is null
            ? "не удалось прочитать — подробности в журнале центра"
            : license.Problem ?? license.Headline;

        return new BotStatus(
            ScopeTitle(scope),
            clients.Count,
            machines,
            (int)clients.Sum(c => c.RecentFailures),
            clients.Count(c => IsSilent(c, now, settings.SilenceAlarm)),
            clients.Count(c => c.Blocked != 0),
            licenseLine);
    }

    /// <summary>
    /// Returns both failures and warnings. The boolean on each item is true only for a Failed
    /// status on a report that is not a Miss or Heartbeat, and the detail is the error message or,
    /// if there is none, the first warning.
    /// </summary>
    private async Task<IReadOnlyList<BotProblem>> CollectProblemsAsync(
        string? scope,
        CancellationToken cancellationToken)
    {
        // Only the last day's reports, up to 500, are read; filtering happens afterwards, so the
        // list can be shorter.
        var reports = await _repository.GetReportsAsync(null, null, false, days: 1, limit: 500, cancellationToken);

        // A report is kept if its status is Failed, Interrupted or PreflightFailed, or if its kind
        // is Miss or Heartbeat. The scope check uses the machine name when ClientName is null.
        return reports
            .Where(r => r.Status is (int)BackupStatus.Failed or (int)BackupStatus.Interrupted or (int)BackupStatus.PreflightFailed
                        || r.Kind is (int)ReportKind.Miss or (int)ReportKind.Heartbeat)
            .Where(r => HubNotifier.Matches(scope, r.ClientName ?? r.MachineName))
            .Select(r => new BotProblem(
                r.CreatedAtUtcText,
                string.IsNullOrWhiteSpace(r.ClientName) ? r.MachineName : r.ClientName!,
                r.MachineName,
                r.JobName,
                r.Status == (int)BackupStatus.Failed
                && r.Kind is not ((int)ReportKind.Miss or (int)ReportKind.Heartbeat),
                r.ErrorMessage ?? HubFormat.Warnings(r.WarningsJson).FirstOrDefault()))
            .ToList();
    }

    /// <summary>
    /// A client counts as silent when its last report is older than the alarm
    /// threshold for its own schedule, unless it is blocked or has no active jobs.
    /// </summary>
    private async Task<IReadOnlyList<BotSilent>> CollectSilentAsync(
        string? scope,
        HubSettings settings,
        CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        // Machines are loaded once and matched to each silent client with ClientKey.Same. Names
        // are deduplicated ignoring case, so "PC1" and "pc1" count as one machine.
        var machines = await _bots.GetMachinesSeenAsync(cancellationToken);

        return (await _repository.GetClientsAsync(cancellationToken))
            .Where(c => HubNotifier.Matches(scope, c.ClientName))
            .Where(c => IsSilent(c, now, settings.SilenceAlarm))
            .Select(c => new BotSilent(
                c.ClientName,
                c.LastReportUtcText,
                HubFormat.Ago(c.LastReportUtcText, now),
                machines
                    .Where(m => ClientKey.Same(m.ClientName, c.ClientName))
                    .Select(m => m.MachineName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .ToList();
    }

    /// <summary>
    /// Blocked clients and clients with no active jobs are never silent. A client whose last report
    /// is missing or cannot be parsed is not silent either.
    /// </summary>
    private static bool IsSilent(ClientRow client, DateTimeOffset now, TimeSpan silenceAlarm)
    {
        if (client.Blocked != 0 || client.NoActiveJobs)
        {
            return false;
        }

        var lastReport = HubFormat.Parse(client.LastReportUtcText);
        if (lastReport is null)
        {
            return false;
        }

        // Only a positive expected interval is passed on. A null, zero or negative value becomes
        // null, and SilenceRule.Threshold then decides using only the alarm setting.
        var expected = client.ExpectedIntervalMinutes is > 0
            ? TimeSpan.FromMinutes(client.ExpectedIntervalMinutes.Value)
            : (TimeSpan?)null;
        return now - lastReport.Value > SilenceRule.Threshold(silenceAlarm, expected);
    }

    /// <summary>
    /// Turns a scope like "a; b,,c " into "a, b, c", splitting on commas and semicolons and
    /// dropping empty parts. A blank scope gives null.
    /// </summary>
    private static string? ScopeTitle(string? scope)
    {
        return string.IsNullOrWhiteSpace(scope)
            ? null
            : string.Join(", ", scope.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Null until the first menu change succeeds, then holds the key from EnsureMenuAsync for that
    /// token and flag.
    /// </summary>
    private string? _menuAppliedFor;

    /// <summary>
    /// The first 12 hex characters of the SHA-256 of the token's UTF-8 bytes. This lets the menu
    /// key tell tokens apart without keeping the token itself.
    /// </summary>
    private static string Fingerprint(string token)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)))[..12];

    /// <summary>
    /// Returns a value only when the property exists and holds a JSON string; a missing property,
    /// null or number gives null.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement element, string property)
        => element.TryGetProperty(property, out var node) && node.ValueKind == System.Text.Json.JsonValueKind.String
            ? node.GetString()
            : null;
}
