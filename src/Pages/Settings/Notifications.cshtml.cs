/*
 * Runs the hub's notification settings page: Telegram, Max and mail channels, the recipients who
 * get messages, and the licence warning days. Handlers that only save a form read the stored
 * settings, check the input, write the settings and set a message with Say, then redirect to a
 * fragment of the page; the next GET then reloads everything. Handlers that check a channel or
 * send a test first call LoadAsync and return Page() with the outcome in CheckResult. Tokens and
 * the mail password go into ISecretStore through SaveSecretAsync before the settings record is
 * written, and the page only learns whether each one exists. Recipient handlers parse the channel
 * with TryChannel and pass the work to HubRepository, where a false result means no matching
 * recipient.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Notifications;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using BackupManager.Infrastructure.Notifications;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace BackupManager.Hub.Pages.Settings;

/// <summary>
/// Настройки уведомлений: идентификатор и токен Telegram-бота, пароли почтового
/// сервера, кому и о чём писать. Секреты сюда вводятся один раз и сразу уходят в
/// тайник; открытым уровнем видно только то, что они сохранены.
/// </summary>
public sealed class NotificationsModel(
    HubSettingsRepository settings,
    HubRepository repository,
    HubBotRepository bots,
    ISecretStore secrets,
    TelegramTransport transport,
    MaxBotClient max,
    HubNotifier notifier,
    HubTelegramBot bot,
    TimeProvider timeProvider,
    ILogger<NotificationsModel> logger) : HubPageModel
{
    /// <summary>Текущие настройки — читает Razor-страница.</summary>
    public HubSettings Settings { get; private set; } = HubSettings.Default;

    /// <summary>Кому центр шлёт сообщения — все каналы вместе, каждый со своим способом доставки.</summary>
    public IReadOnlyList<RecipientRow> Recipients { get; private set; } = [];

    /// <summary>Имена клиентов центра — чтобы назначить получателя на клиентов списком, а не вписывать с клавиатуры.</summary>
    public IReadOnlyList<string> KnownClients { get; private set; } = [];

    /// <summary>Чаты ботов: писали им, но ещё не добавлены получателями.</summary>
    public IReadOnlyList<BotChatRow> Candidates { get; private set; } = [];

    /// <summary>Сохранён ли токен у Telegram.</summary>
    public bool TelegramTokenSaved { get; private set; }

    /// <summary>Сохранён ли токен у Max.</summary>
    public bool MaxTokenSaved { get; private set; }

    /// <summary>Сохранён ли пароль почты.</summary>
    public bool EmailPasswordSaved { get; private set; }

    /// <summary>Что бот пережил в последний раз — чтобы сломавшийся опрос был виден, а не маскировался молчанием.</summary>
    public BotHealth BotHealth => bot.Health;

    /// <summary>Текущее время сервера — чтобы показать, когда бот не отвечал.</summary>
    public DateTimeOffset Now => timeProvider.GetUtcNow();

    /// <summary>Результат проверки связи — показывается под соответствующим каналом.</summary>
    public string? CheckResult { get; private set; }

    /// <summary>
    /// A GET has no other work: every property the Razor page shows is filled by LoadAsync.
    /// </summary>
    public async Task OnGetAsync(CancellationToken cancellationToken) => await LoadAsync(cancellationToken);

    /// <summary>Сохраняет настройки Telegram и при необходимости заменяет токен.</summary>
    public async Task<IActionResult> OnPostTelegramAsync(
        bool enabled,
        string? token,
        string? apiBaseUrl,
        string? thumbprint,
        bool notifyOnSuccess,
        bool notifyOnFailure,
        bool notifyOnSilence,
        bool commandsEnabled,
        CancellationToken cancellationToken)
    {
        // The stored settings are read first so that the `with` copy below keeps every Telegram
        // field this form does not post, such as the token secret id and SendTimeout.
        HubSettings current = await settings.GetAsync(cancellationToken);
        // A blank API address is stored as an empty string and a blank thumbprint as null; any
        // other value is trimmed first.
        HubTelegramSettings telegram = current.Telegram with
        {
            Enabled = enabled,
            ApiBaseUrl = (apiBaseUrl ?? string.Empty).Trim(),
            ApiCertificateThumbprint = string.IsNullOrWhiteSpace(thumbprint) ? null : thumbprint.Trim(),
            NotifyOnSuccess = notifyOnSuccess,
            NotifyOnFailure = notifyOnFailure,
            NotifyOnSilence = notifyOnSilence,
            CommandsEnabled = commandsEnabled
        };

        // Сначала токен: если он не сохранится, настройки без токена лишь заставили бы
        // канал молча не работать — лучше не записывать их вовсе.
        if (!await SaveSecretAsync(telegram.BotTokenSecretId, token, "Токен бота Telegram", cancellationToken))
        {
            // SaveSecretAsync has already reported the reason with Say, so the handler only
            // redirects back to the Telegram section. Nothing has been written to the settings at
            // this point.
            return RedirectToPage(null, null, null, "telegram");
        }

        // Only the Telegram part of the record is replaced. Max, mail and the licence days are
        // written back exactly as they were read at the start of the handler.
        await settings.SaveAsync(current with { Telegram = telegram }, cancellationToken);
        // The confirmation depends on commandsEnabled, so the administrator learns whether the
        // bot's command menu will appear or be removed.
        Say(commandsEnabled
            ? "Настройки Telegram сохранены. Меню команд бота обновится в течение минуты."
            : "Настройки Telegram сохранены. Бот не отвечает на команды, меню команд будет убрано.", "ok");

        return RedirectToPage(null, null, null, "telegram");
    }

    /// <summary>Сохраняет настройки Max и при необходимости заменяет токен.</summary>
    public async Task<IActionResult> OnPostMaxAsync(
        bool enabled,
        string? token,
        string? apiBaseUrl,
        string? thumbprint,
        bool notifyOnSuccess,
        bool notifyOnFailure,
        bool notifyOnSilence,
        CancellationToken cancellationToken)
    {
        // The handler follows the same order as the Telegram one: read the settings, check the
        // input, save the token, and only then write the settings.
        HubSettings current = await settings.GetAsync(cancellationToken);

        // Адрес API: пусто — штатный Max; непустой обязательно https.
        // Опечатка остановит оповещения молча, поэтому гнать её дальше смысла нет.
        string maxAddress = (apiBaseUrl ?? string.Empty).Trim();
        // An empty address is allowed and stored as empty. Any other value must parse as an
        // absolute URI with the https scheme. A relative value fails TryCreate, and a value with
        // the http scheme fails the scheme test, so both are rejected before anything is saved.
        if (maxAddress.Length > 0 &&
            (!Uri.TryCreate(maxAddress, UriKind.Absolute, out Uri? maxUri) || maxUri.Scheme != Uri.UriSchemeHttps))
        {
            // On a bad address the token and the settings are both left untouched, and the message
            // shows the rejected value.
            Say($"Адрес API Max «{maxAddress}» должен начинаться с https://. " +
                "Пусто — https://platform-api.max.ru.", "bad");
            return RedirectToPage(null, null, null, "max");
        }

        // Unlike Telegram, the Max form has no commands switch, so only the delivery fields and
        // the notify flags are overwritten here.
        HubMaxSettings maxSettings = current.Max with
        {
            Enabled = enabled,
            ApiBaseUrl = maxAddress,
            ApiCertificateThumbprint = string.IsNullOrWhiteSpace(thumbprint) ? null : thumbprint.Trim(),
            NotifyOnSuccess = notifyOnSuccess,
            NotifyOnFailure = notifyOnFailure,
            NotifyOnSilence = notifyOnSilence
        };
        // The token is saved before the settings. If the secret store rejects it, the settings are
        // not saved either.
        if (!await SaveSecretAsync(maxSettings.TokenSecretId, token, "Токен бота Max", cancellationToken))
        {
            return RedirectToPage(null, null, null, "max");
        }

        await settings.SaveAsync(current with { Max = maxSettings }, cancellationToken);
        Say("Настройки Max сохранены.", "ok");

        return RedirectToPage(null, null, null, "max");
    }

    /// <summary>Сохраняет настройки почты и при необходимости заменяет пароль.</summary>
    public async Task<IActionResult> OnPostEmailAsync(
        bool enabled,
        string? host,
        int port,
        MailSecurity security,
        string? username,
        string? password,
        bool clearPassword,
        string? from,
        string? fromName,
        bool notifyOnSuccess,
        bool notifyOnFailure,
        bool notifyOnSilence,
        CancellationToken cancellationToken)
    {
        // Both checks below run before anything is written, so a rejected form leaves the stored
        // mail settings and the stored password as they were.
        HubSettings current = await settings.GetAsync(cancellationToken);

        // Порт проверяем здесь же: иначе это выглядело бы так, будто не работает пароль,
        // а ошибся сам администратор.
        if (port is < 1 or > 65535)
        {
            // Ports such as 0 or 70000 are rejected here. The message suggests the usual ports,
            // but any value from 1 to 65535 is accepted.
            Say($"Порт почтового сервера {port} вне диапазона 1–65535: обычно 465 (SSL) или 587 (STARTTLS).", "bad");
            return RedirectToPage(null, null, null, "email");
        }

        // Отправителя сверяем так же, как адрес получателя.
        string sender = (from ?? string.Empty).Trim();
        // An empty sender skips the check and is stored as empty. A non-empty sender must pass the
        // same AddressProblem rule that applies to mail recipients.
        if (sender.Length > 0)
        {
            string? senderProblem = ChannelNames.AddressProblem(HubChannel.Email, sender);
            if (senderProblem is not null)
            {
                Say($"Адрес отправителя: {senderProblem}", "bad");
                return RedirectToPage(null, null, null, "email");
            }
        }

        // Имя отправителя не может быть пустым: пустое заменяется именем по умолчанию.
        HubEmailSettings email = current.Email with
        {
            Enabled = enabled,
            Host = (host ?? string.Empty).Trim(),
            Port = port,
            Security = security,
            Username = (username ?? string.Empty).Trim(),
            From = sender,
            FromName = string.IsNullOrWhiteSpace(fromName)
                ? HubEmailSettings.Default.FromName
                : fromName.Trim(),
            NotifyOnSuccess = notifyOnSuccess,
            NotifyOnFailure = notifyOnFailure,
            NotifyOnSilence = notifyOnSilence
        };

        // clearPassword takes priority: when it is set, any typed password is ignored and the
        // stored secret is deleted. EnsureHub resolves the secret id the same way SaveSecretAsync
        // does, so the delete reaches the same entry that a save would write.
        if (clearPassword)
        {
            string secretId = NotificationSecrets.EnsureHub(email.PasswordSecretId, "Пароль почты");
            await secrets.DeleteAsync(secretId, cancellationToken);
        }
        else if (!await SaveSecretAsync(email.PasswordSecretId, password, "Пароль почты", cancellationToken))
        {
            // A failed password save stops the handler before the settings are written, which
            // keeps host and password from getting out of step.
            return RedirectToPage(null, null, null, "email");
        }

        // The settings are saved even when the options are incomplete; the check below only adds a
        // warning.
        await settings.SaveAsync(current with { Email = email }, cancellationToken);

        // Про неполные настройки говорим после сохранения, не вместо него.
        bool passwordSaved = await secrets.ExistsAsync(email.PasswordSecretId, cancellationToken);
        // OptionsProblem gets a non-null placeholder in place of the password when one exists, or
        // null when none is stored. The check can therefore judge completeness without reading the
        // secret. When mail is disabled the check is skipped and the plain confirmation is shown.
        string? problem = enabled
            ? SmtpMailSender.OptionsProblem(email.ToOptions(passwordSaved ? "сохранён" : null))
            : null;
        if (problem is null)
        {
            Say("Настройки почты сохранены.", "ok");
        }
        else
        {
            // Saved but incomplete settings get the "warn" level, not "bad", because the form data
            // was accepted.
            Say($"Настройки почты сохранены, но письма уходить не будут: {problem}", "warn");
        }

        return RedirectToPage(null, null, null, "email");
    }

    /// <summary>Пробное сообщение в выбранный канал: всем своим получателям канала и администраторам.</summary>
    public async Task<IActionResult> OnPostTestSendAsync(string channel, CancellationToken cancellationToken)
    {
        // The handler loads first because it returns Page(), not a redirect. The page needs all
        // its lists, and SendTestAsync needs the current Settings.
        await LoadAsync(cancellationToken);
        HubChannel kind;
        try
        {
            // ChannelNames.Parse throws ArgumentException for an unknown channel name. The
            // exception message becomes the check result and nothing is sent.
            kind = ChannelNames.Parse(channel);
        }
        catch (ArgumentException exception)
        {
            CheckResult = exception.Message;
            return Page();
        }

        try
        {
            // The test uses the Settings just loaded from storage, not values posted with this
            // request, so unsaved form changes have no effect on it.
            TestSendResult result = await notifier.SendTestAsync(kind, Settings, cancellationToken);
            string title = ChannelNames.Title(kind);

            // A non-null Problem means the notifier did not attempt any delivery, for example
            // because the channel is not usable. Only that reason is shown.
            if (result.Problem is not null)
            {
                CheckResult = $"{title}: сообщение не отправлялось — {result.Problem}";
                return Page();
            }

            // The summary line comes first, then one line per error. For example, 3 recipients
            // with 2 deliveries and one failure give the "2 of 3" line followed by a single ✗
            // line.
            var lines = new List<string> { $"{title}: доставлено {result.Delivered} из {result.Recipients}." };
            lines.AddRange(result.Errors.Select(e => "✗ " + e));

            // The per-channel hints below appear only when at least one delivery succeeded,
            // because they explain a message that was sent but not seen.
            if (result.Delivered > 0 && kind is HubChannel.Telegram)
            {
                lines.Add("Если сообщение не пришло — проверьте, что человек написал боту хотя бы раз.");
            }

            if (result.Delivered > 0 && kind is HubChannel.Max)
            {
                lines.Add("Если сообщение не пришло — получатель должен открыть бота и нажать «Начать».");
            }

            if (result.Delivered > 0 && kind is HubChannel.Email)
            {
                lines.Add("Если письма нет во «Входящих» — посмотрите «Спам».");
            }

            // The lines are joined with the server's newline. The page shows them under the
            // channel the test was run for.
            CheckResult = string.Join(Environment.NewLine, lines);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught and propagates. Any other failure is logged with the
            // channel name and turned into text by TelegramDelivery.Describe, which is used for
            // every channel here, not only Telegram.
            logger.LogError(exception, "Пробное сообщение ({Channel}) не отправлено", channel);
            CheckResult = $"Отправить не удалось: {TelegramDelivery.Describe(exception)}";
        }

        return Page();
    }

    /// <summary>Проверяет бота: отвечает ли Telegram на токен, нет ли чужого вебхука.</summary>
    public async Task<IActionResult> OnPostCheckBotAsync(CancellationToken cancellationToken)
    {
        // BuildBotReportAsync reads Settings, so LoadAsync must run before it.
        await LoadAsync(cancellationToken);

        // The report text is placed in CheckResult and the page is rendered directly, with no
        // redirect.
        CheckResult = await BuildBotReportAsync(cancellationToken);
        return Page();
    }

    /// <summary>Проверяет бота Max: отвечает ли Max на токен, и выводит имя бота.</summary>
    public async Task<IActionResult> OnPostCheckMaxAsync(CancellationToken cancellationToken)
    {
        // MaxTokenAsync takes the secret id from Settings.Max, so the settings must be loaded
        // before it is called.
        await LoadAsync(cancellationToken);
        try
        {
            string? token = await MaxTokenAsync(cancellationToken);
            if (token is null)
            {
                CheckResult = "Токен бота Max не сохранён: вставьте его в поле выше и нажмите «Сохранить».";
                return Page();
            }

            // The bot's own profile is requested with GET "me" and no payload, using the stored
            // API address, thumbprint and send timeout.
            MaxApiResponse response = await max.CallAsync(
                Settings.Max.ApiBaseUrl,
                Settings.Max.ApiCertificateThumbprint,
                token, HttpMethod.Get, "me", payload: null, Settings.Max.SendTimeout, cancellationToken);

            if (!response.Ok)
            {
                // HTTP 401 gets a message about the token itself. Any other failure status is
                // reported with its code and Max's description.
                CheckResult = response.StatusCode == 401
                    ? "Max не принял токен бота: проверьте, что вставили его целиком." + Environment.NewLine +
                        "Ответ Max: " + response.Describe()
                    : $"Max отказал: HTTP {response.StatusCode}, {response.Describe()}";
                return Page();
            }

            // The name shown is "@" plus username when present, otherwise the plain name field,
            // otherwise a placeholder. A response body that is not a JSON object always gives the
            // placeholder.
            string? name = response.Body.ValueKind == JsonValueKind.Object &&
                response.Body.TryGetProperty("username", out JsonElement username)
                ? "@" + username.GetString()
                : response.Body.ValueKind == JsonValueKind.Object &&
                    response.Body.TryGetProperty("name", out JsonElement title)
                    ? title.GetString()
                    : "имя не получено";

            CheckResult = $"Бот Max отвечает: {name}.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Проверка бота Max не прошла");
            CheckResult = $"Связаться с Max не удалось: {TelegramDelivery.Describe(exception)}";
        }

        return Page();
    }

    /// <summary>Спрашивает у Max список собеседников бота Max: кто написал без добавления руками.</summary>
    public async Task<IActionResult> OnPostFindMaxAsync(CancellationToken cancellationToken)
    {
        // The handler loads first so that Settings.Max is available for the token lookup and the
        // API calls.
        await LoadAsync(cancellationToken);
        try
        {
            string? token = await MaxTokenAsync(cancellationToken);
            if (token is null)
            {
                CheckResult = "Токен бота Max не сохранён — спросить Max не о чем.";
                return Page();
            }

            // Курсор опроса Max хранится между запросами.
            string? cursor = await bots.GetCursorAsync(HubChannel.Max, cancellationToken);
            // The stored cursor is parsed as an invariant-culture integer. When it is missing or
            // not a number, null is passed as the marker.
            long? marker = long.TryParse(cursor, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out long parsed) ? parsed : null;

            // The chats returned across all pages read, each once.
            var found = new HashSet<string>(StringComparer.Ordinal);

            // Листаем страницы: за одну Max может досылать сообщения постранично, а не все
            // сразу. Числом страниц ограничено, чтобы запрос администратора не ушёл в длинный.
            for (int page = 0; page < maxPages; page++)
            {
                // Each page is requested with the latest marker, so the next request continues
                // after what this one returned.
                MaxUpdates updates = await max.GetUpdatesAsync(
                    Settings.Max.ApiBaseUrl, Settings.Max.ApiCertificateThumbprint, token, marker,
                    Settings.Max.SendTimeout, cancellationToken);

                // Every returned chat is remembered in the bot repository, including chats that
                // are already recipients. The found set collects their addresses by ordinal
                // comparison.
                foreach (BotChat chat in updates.Chats)
                {
                    await bots.RememberChatAsync(chat, cancellationToken);
                    found.Add(chat.Address);
                }

                // The cursor is stored only when Max returns a different marker. Because this
                // happens after each page, progress made before a later page throws is kept.
                if (updates.Marker is { } moved && moved != marker)
                {
                    marker = moved;
                    await bots.SetCursorAsync(HubChannel.Max,
                        moved.ToString(System.Globalization.CultureInfo.InvariantCulture), cancellationToken);
                }

                // An empty page ends the loop early. Otherwise reading stops after maxPages pages,
                // which is 5.
                if (updates.Chats.Count == 0)
                {
                    break;
                }
            }

            // The second load rebuilds Candidates so that it includes the chats remembered above.
            await LoadAsync(cancellationToken);
            // Only the found chats that the list below shows, those not added yet, are counted as new.
            int shown = Candidates.Count(c => c.Channel == HubChannel.Max && found.Contains(c.ChatId));
            // Found chats that are already recipients are not counted. Because LoadAsync keeps at
            // most 30 candidates, found chats beyond that cut are not counted either.
            CheckResult = shown > 0
                ? $"Max: новых собеседников бота — {shown}. Они в списке «Кто писал ботам» ниже, нажмите «Добавить»."
                : "Max: новых собеседников нет. Попросите человека открыть бота и нажать «Начать», затем повторите.";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Список собеседников бота Max получить не удалось");
            CheckResult = $"Список собеседников Max получить не удалось: {TelegramDelivery.Describe(exception)}";
        }

        return Page();
    }

    /// <summary>Добавляет получателя с его клиентами из формы добавления.</summary>
    public async Task<IActionResult> OnPostSaveRecipientAsync(
        string? channel, string? chatId, string? title, string? userName,
        bool allClients, string[]? clients, bool admin, CancellationToken cancellationToken)
    {
        // When the channel name is invalid, TryChannel has already set the message, so only the
        // redirect remains.
        if (!TryChannel(channel, out HubChannel kind))
        {
            return RedirectToPage(null, null, null, "recipients");
        }

        // У каждого канала свой вид адреса: цифры для Telegram и Max, адрес с собакой для почты.
        string? problem = ChannelNames.AddressProblem(kind, chatId);
        if (problem is not null)
        {
            Say(problem, "bad");
            return RedirectToPage(null, null, null, "recipients");
        }

        // The `!` relies on AddressProblem above having rejected a missing address. From here on
        // the address is trimmed.
        string address = chatId!.Trim();
        // A blank title falls back to the address, so every recipient has a display name.
        string name = string.IsNullOrWhiteSpace(title) ? address : title.Trim();
        // "All clients" is stored as an empty list, which the confirmation below treats as
        // messages about every client. Otherwise Chosen trims and removes blanks and
        // case-insensitive duplicates, so " A ", "a" and "" become just "A".
        List<string> chosen = allClients ? [] : Chosen(clients);

        // Clients are stored as one string joined with ", ". A blank user name is stored as null.
        await repository.SaveRecipientAsync(
            kind, address, name, string.IsNullOrWhiteSpace(userName) ? null : userName.Trim(),
            string.Join(", ", chosen), admin, cancellationToken);
        logger.LogInformation(
            "Получатель {Channel} {Address} («{Title}») сохранён", ChannelNames.Title(kind), address, name);

        Say(chosen.Count == 0
            ? $"Получатель «{name}» ({ChannelNames.Title(kind)}) сохранён. Сообщения — обо всех клиентах."
            : $"Получатель «{name}» ({ChannelNames.Title(kind)}) сохранён. Сообщения — по клиентам: {string.Join(", ", chosen)}.", "ok");

        return RedirectToPage(null, null, null, "recipients");
    }

    /// <summary>
    /// Меняет имя получателя или то, куда в действительности приходят его сообщения, —
    /// не удаляя запись: так за получателем остаются его события, его клиенты и история
    /// доставки. Ищется запись по старому адресу из скрытого поля.
    /// </summary>
    public async Task<IActionResult> OnPostEditRecipientAsync(
        string? channel, string? chatId, string? newChatId, string? title, CancellationToken cancellationToken)
    {
        // Editing keys on the old address and changes only the address and the name; clients,
        // events and the admin flag stay on the same record.
        if (!TryChannel(channel, out HubChannel kind))
        {
            return RedirectToPage(null, null, null, "recipients");
        }

        // The old address comes from a hidden field. Without it there is no record to look up.
        if (string.IsNullOrWhiteSpace(chatId))
        {
            Say("Не указано, какого получателя менять.", "bad");
            return RedirectToPage(null, null, null, "recipients");
        }

        // Only the new address is checked against the channel's rules. The old one is only trimmed
        // and used for the lookup.
        string? problem = ChannelNames.AddressProblem(kind, newChatId);
        if (problem is not null)
        {
            Say(problem, "bad");
            return RedirectToPage(null, null, null, "recipients");
        }

        string oldAddress = chatId.Trim();
        string newAddress = newChatId!.Trim();
        string name = string.IsNullOrWhiteSpace(title) ? newAddress : title.Trim();

        // NotFound and ChatTaken stop the handler with an error. Any other result falls through to
        // the success messages.
        RecipientChange result = await repository.UpdateRecipientAsync(kind, oldAddress, newAddress, name, cancellationToken);
        switch (result)
        {
            case RecipientChange.NotFound:
                Say("Такого получателя нет — возможно, его уже удалили.", "bad");
                return RedirectToPage(null, null, null, "recipients");
            case RecipientChange.ChatTaken:
                Say($"Адрес {newAddress} уже записан за другим получателем. Удалите лишнего или выберите другой.", "bad");
                return RedirectToPage(null, null, null, "recipients");
        }

        // The addresses are compared ordinally after trimming. An unchanged address means a rename
        // only and nothing is logged; a new address is logged and the message asks for a test
        // send.
        if (oldAddress == newAddress)
        {
            Say($"Получатель переименован: «{name}».", "ok");
        }
        else
        {
            logger.LogInformation(
                "Получатель «{Title}»: адрес {Old} заменён на {New}", name, oldAddress, newAddress);
            Say($"Получатель «{name}» сохранён, сообщения теперь идут на {newAddress}. Проверьте отправку.", "ok");
        }

        return RedirectToPage(null, null, null, "recipients");
    }

    /// <summary>Меняет набор клиентов получателя — список из добавления меняется и потом, без удаления записи.</summary>
    public async Task<IActionResult> OnPostRecipientClientsAsync(
        string? channel, string? chatId, bool allClients, string[]? clients, CancellationToken cancellationToken)
    {
        if (!TryChannel(channel, out HubChannel kind))
        {
            return RedirectToPage(null, null, null, "recipients");
        }

        // The same rule as in SaveRecipientAsync applies: "all clients" becomes an empty list,
        // which covers clients added later.
        List<string> chosen = allClients ? [] : Chosen(clients);
        // The address is trimmed, and a null address becomes empty. A false result means no
        // recipient matched the channel and address.
        bool changed = await repository.SetRecipientClientsAsync(
            kind, (chatId ?? string.Empty).Trim(), string.Join(", ", chosen), cancellationToken);

        if (!changed)
        {
            Say("Такого получателя нет — возможно, его уже удалили.", "bad");
            return RedirectToPage(null, null, null, "recipients");
        }

        Say(chosen.Count == 0
            ? "Получателю будут приходить сообщения обо всех клиентах, включая новых."
            : "Сохранено: получателю приходят сообщения по клиентам — " + string.Join(", ", chosen) + ".", "ok");
        return RedirectToPage(null, null, null, "recipients");
    }

    /// <summary>Меняет, о каких событиях получателю приходят сообщения.</summary>
    public async Task<IActionResult> OnPostRecipientEventsAsync(
        string? channel, string? chatId, string[]? events, CancellationToken cancellationToken)
    {
        if (!TryChannel(channel, out HubChannel kind))
        {
            return RedirectToPage(null, null, null, "recipients");
        }

        // Null events become an empty array. The checkbox values are joined with commas and parsed
        // by HubEvents.Parse, and an empty result is rejected before anything is written.
        var chosen = HubEvents.Parse(string.Join(",", events ?? []));
        if (chosen.Count == 0)
        {
            Say("Отметьте хотя бы одно событие. Чтобы получатель не получал ничего, выключите его.", "bad");
            return RedirectToPage(null, null, null, "recipients");
        }

        bool changed = await repository.SetRecipientEventsAsync(
            kind, (chatId ?? string.Empty).Trim(), HubEvents.ToCsv(chosen), cancellationToken);

        if (!changed)
        {
            Say("Такого получателя нет — возможно, его уже удалили.", "bad");
            return RedirectToPage(null, null, null, "recipients");
        }

        // When the chosen set has as many events as HubEvents.All, the "all events" wording is
        // used. Otherwise the titles are listed in HubEvents.All order, not in the order the form
        // sent them.
        Say(chosen.Count == HubEvents.All.Count
            ? "Получателю будут приходить сообщения обо всех событиях."
            : "Сохранено: получателю приходят — " +
              string.Join(", ", HubEvents.All.Where(chosen.Contains).Select(HubEvents.Title)) + ".", "ok");
        return RedirectToPage(null, null, null, "recipients");
    }

    /// <summary>Включает или снимает у получателя служебные сообщения центра.</summary>
    public async Task<IActionResult> OnPostRecipientAdminAsync(
        string? channel, string? chatId, bool admin, CancellationToken cancellationToken)
    {
        if (!TryChannel(channel, out HubChannel kind))
        {
            return RedirectToPage(null, null, null, "recipients");
        }

        // A null address becomes empty. As with the other recipient handlers, false means no
        // matching row.
        bool changed = await repository.SetRecipientAdminAsync(kind, chatId ?? string.Empty, admin, cancellationToken);
        if (!changed)
        {
            Say("Такого получателя нет — возможно, его уже удалили.", "bad");
            return RedirectToPage(null, null, null, "recipients");
        }

        Say(admin
            ? "Получателю будут приходить служебные сообщения центра: лицензия, адрес для входа снаружи, тревоги."
            : "Служебные сообщения центра этому получателю приходить не будут.", "ok");
        return RedirectToPage(null, null, null, "recipients");
    }

    /// <summary>Временно удерживает получателя, не удаляя его.</summary>
    public async Task<IActionResult> OnPostToggleRecipientAsync(
        string? channel, string? chatId, bool enabled, CancellationToken cancellationToken)
    {
        if (!TryChannel(channel, out HubChannel kind))
        {
            return RedirectToPage(null, null, null, "recipients");
        }

        // The recipient is kept either way; only its enabled flag changes, so clients and events
        // are preserved for when it is switched back on.
        bool changed = await repository.SetRecipientEnabledAsync(kind, chatId ?? string.Empty, enabled, cancellationToken);
        if (!changed)
        {
            Say("Такого получателя нет — возможно, его уже удалили.", "bad");
            return RedirectToPage(null, null, null, "recipients");
        }

        Say(enabled ? "Получателю снова идут сообщения." : "Получателю сообщения больше не идут.", "ok");
        return RedirectToPage(null, null, null, "recipients");
    }

    /// <summary>Удаляет получателя — после этого сообщения ему не приходят.</summary>
    public async Task<IActionResult> OnPostRemoveRecipientAsync(
        string? channel, string? chatId, CancellationToken cancellationToken)
    {
        if (!TryChannel(channel, out HubChannel kind))
        {
            return RedirectToPage(null, null, null, "recipients");
        }

        // A recipient that is already gone is reported with the "ok" level, because the end state
        // is what was asked for.
        bool removed = await repository.RemoveRecipientAsync(kind, chatId ?? string.Empty, cancellationToken);

        Say(removed ? "Получатель удалён." : "Такого получателя уже нет.", "ok");
        return RedirectToPage(null, null, null, "recipients");
    }

    /// <summary>Остаток дней до окончания лицензии центра, когда о нём сообщают администраторам.</summary>
    public async Task<IActionResult> OnPostLicenseWarningsAsync(string? days, CancellationToken cancellationToken)
    {
        (IReadOnlyList<int> parsed, string? problem) = HubLicenseWarnings.ParseDays(days);
        // ParseDays returns either the parsed list or a problem text. When there is a problem, the
        // settings are not touched.
        if (problem is not null)
        {
            Say(problem, "bad");
            return RedirectToPage(null, null, null, "license-warnings");
        }

        // Only LicenseWarningDays is replaced; the channel settings are carried over from the same
        // read.
        HubSettings current = await settings.GetAsync(cancellationToken);
        await settings.SaveAsync(current with { LicenseWarningDays = parsed }, cancellationToken);

        // The confirmation lists the parsed days joined with commas, in the order ParseDays
        // returned them.
        Say("Предупреждать о конце лицензии центра за " +
            string.Join(", ", parsed) + " дн.", "ok");
        return RedirectToPage(null, null, null, "license-warnings");
    }

    /// <summary>Клиенты получателя из таблицы — списком, без повторов.</summary>
    public IReadOnlyList<string> ClientsOf(RecipientRow recipient) =>
        recipient.ClientsCsv
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>Выбранные клиенты из флажков: пусто, пробелы и повторы убираются.</summary>
    private static List<string> Chosen(string[]? clients) =>
        (clients ?? [])
        .Select(c => c.Trim())
        .Where(c => c.Length > 0)
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    /// <summary>Разбирает имя канала из формы; при плохом — сообщает причину.</summary>
    private bool TryChannel(string? channel, out HubChannel kind)
    {
        // Callers only redirect on failure, so this helper is where a bad channel name gets its
        // user message.
        try
        {
            kind = ChannelNames.Parse(channel);
            return true;
        }
        catch (ArgumentException exception)
        {
            Say(exception.Message, "bad");
            // The out value must be assigned. Telegram is only a placeholder here, and callers
            // ignore it when the result is false.
            kind = HubChannel.Telegram;
            return false;
        }
    }

    /// <summary>Заменяет секрет, если его прислали; пустое поле значит «не трогать».</summary>
    private async Task<bool> SaveSecretAsync(string secretId, string? value, string purpose, CancellationToken cancellationToken)
    {
        // A blank or whitespace value means "keep the stored secret". It returns true so that the
        // caller goes on to save the other settings.
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        try
        {
            // The secret is written under the id that EnsureHub returns, with surrounding
            // whitespace trimmed from the value.
            string id = NotificationSecrets.EnsureHub(secretId, purpose);
            await secrets.SetAsync(id, value.Trim(), cancellationToken);
            logger.LogInformation("{Purpose} заменён", purpose);
            return true;
        }
        catch (ConfigurationException exception)
        {
            // Only ConfigurationException is turned into a false result with a message. Other
            // exceptions from the secret store propagate to the handler.
            logger.LogError(exception, "{Purpose} не сохранён: {Details}", purpose, exception.TechnicalDetails);
            Say($"{purpose} не сохранён: {exception.UserMessage} {exception.TechnicalDetails}", "bad");
            return false;
        }
    }

    /// <summary>Достаёт токен бота Max из тайника; пустой токен означает «не сохранён».</summary>
    private async Task<string?> MaxTokenAsync(CancellationToken cancellationToken)
    {
        // The secret id comes from the Settings loaded by LoadAsync, so that load must have run
        // first.
        string secretId = NotificationSecrets.EnsureHub(Settings.Max.TokenSecretId, "Токен бота Max");
        string? token = await secrets.GetAsync(secretId, cancellationToken);
        // A missing or whitespace-only token is reported as null, which the callers treat as "not
        // saved".
        return string.IsNullOrWhiteSpace(token) ? null : token.Trim();
    }

    /// <summary>Сколько страниц обновлений читать за запрос администратора — не больше, чем допустимо в обработчике.</summary>
    private const int maxPages = 5;

    /// <summary>Честный вывод «связи с ботом» — один на страницу, распознаёт сбои Telegram и не путается, когда бот просто не настроен.</summary>
    private async Task<string> BuildBotReportAsync(CancellationToken cancellationToken)
    {
        string? token;
        try
        {
            // GetTokenAsync may throw ConfigurationException. Its user message and details are
            // returned as the report instead of propagating.
            token = await bot.GetTokenAsync(Settings, cancellationToken);
        }
        catch (ConfigurationException exception)
        {
            return $"{exception.UserMessage} {exception.TechnicalDetails}";
        }

        // Without a token no API call is made and the report is a single line.
        if (token is null)
        {
            return "Токен бота не сохранён: вставьте его в поле выше и нажмите «Сохранить».";
        }

        var lines = new List<string>();
        try
        {
            // getMe runs first. A refusal ends the report with the text from Explain, which turns
            // codes 401, 404 and 409 into specific advice.
            TelegramApiResponse me = await transport.CallAsync(
                Settings.Telegram.ApiBaseUrl, Settings.Telegram.ApiCertificateThumbprint, token,
                "getMe", body: null, Settings.Telegram.SendTimeout, cancellationToken);
            if (!me.Ok)
            {
                return Explain(me.ErrorCode, me.Description);
            }

            string name = me.Result.ValueKind == JsonValueKind.Object &&
                me.Result.TryGetProperty("username", out JsonElement username)
                ? "@" + username.GetString()
                : "имя не получено";
            lines.Add($"Бот отвечает: {name}.");

            // The webhook query runs only after getMe succeeded. If that query is refused or its
            // result is not an object, nothing is added about webhooks.
            TelegramApiResponse? webhook = await transport.CallAsync(
                Settings.Telegram.ApiBaseUrl, Settings.Telegram.ApiCertificateThumbprint, token,
                "getWebhookInfo", body: null, Settings.Telegram.SendTimeout, cancellationToken);
            // Длинные опросы (getUpdates) с webhook'ом не работают вовсе: сообщения боту
            // уходят на адрес вебхука, и команды из Telegram в центр не доходят.
            if (webhook is { Ok: true } &&
                webhook.Result.ValueKind == JsonValueKind.Object)
            {
                string? address = webhook.Result.TryGetProperty("url", out JsonElement url)
                    ? url.GetString()
                    : null;
                // An empty or missing url counts as no webhook; any other value triggers the
                // advice to remove it.
                lines.Add(string.IsNullOrWhiteSpace(address)
                    ? "Webhook не установлен — это правильно."
                    : "У бота задан webhook: пока он есть, сообщения боту уходят на чужой адрес и команды не работают. " +
                    "Снимите его методом deleteWebhook.");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation propagates. Other failures are logged and replace the whole report, so
            // partial lines are dropped.
            logger.LogWarning(exception, "Проверка бота не прошла");
            return $"Связаться с Telegram не удалось: {TelegramDelivery.Describe(exception)}";
        }

        // The in-memory poll state is added last, after the live checks succeed, so the report
        // shows both what Telegram answers now and how polling has gone.
        lines.Add(BotStateText());

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Что рассказать администратору по последней проверке бота — берёт данные из памяти центра:
    /// проверка могла пройти и до входа, когда некому было показать результат.
    /// </summary>
    public string BotStateText()
    {
        // Health is read once, so every test below works on the same snapshot.
        BotHealth health = bot.Health;
        // When Telegram is disabled, polling is off too, and any stored error or poll time is not
        // shown.
        if (!Settings.Telegram.Enabled)
        {
            return "Опрос бота выключен вместе с рассылкой в Telegram.";
        }

        // Сбой новее последнего успешного опроса — честнее всего сказать о нём, даже если
        // удачные опросы до этого шли: иначе поломка маскировалась бы сообщением про
        // последний удачный опрос.
        if (health.LastError is { } broken &&
            (health.LastPollUtc is null || health.LastErrorUtc > health.LastPollUtc))
        {
            // An error wins when there has been no successful poll yet, or when it is newer than
            // the last poll. For example, a poll at 10:00 and an error at 10:05 report the error,
            // while an error at 10:00 and a poll at 10:05 fall through to the success text. The
            // `!` relies on LastErrorUtc being set when LastError is.
            return $"Опрос бота не работает ({HubFormat.Full(health.LastErrorUtc!.Value)}): {broken}";
        }

        if (health.LastPollUtc is { } polled)
        {
            // The wording depends on CommandsEnabled, because polling can run while answers to
            // commands are turned off.
            return (Settings.Telegram.CommandsEnabled ? "Бот отвечает на команды" : "Бот не отвечает на команды (выключено)")
                + $", последний опрос {HubFormat.Full(polled)}.";
        }

        // Reached when the channel is enabled but no poll and no error have been recorded yet.
        return "Опрос бота ещё не начался — он запускается в течение минуты после сохранения токена.";
    }

    /// <summary>Переводит код отказа Telegram в понятную развилку «токен / адрес».</summary>
    private static string Explain(int? code, string? description) => code switch
    {
        401 => "Telegram не принял токен бота: проверьте, что вставили его целиком и без пробелов." +
               Environment.NewLine + "Ответ Telegram: " + description,
        404 => "Адрес Bot API не отвечает нужным методом: проверьте адрес ретранслятора в разделе «Канал связи»." +
               Environment.NewLine + "Ответ Telegram: " + description,
        409 => "Этого бота уже опрашивает другая программа, поэтому Telegram отказал (409 Conflict). " +
               "Проверьте, что тот же токен не вписан в другой центр, панель лицензий или прежнюю версию бекаппера." +
               Environment.NewLine + "Ответ Telegram: " + description,
        _ => $"Telegram отказал: {description} (код {code})."
    };

    /// <summary>Подгружает текущие настройки и признаки сохранённых секретов.</summary>
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Settings must be loaded first, because the three secret existence checks below take
        // their ids from it.
        Settings = await settings.GetAsync(cancellationToken);
        Recipients = await repository.GetRecipientsAsync(cancellationToken);
        KnownClients = await repository.GetClientNamesAsync(cancellationToken);
        TelegramTokenSaved = await secrets.ExistsAsync(Settings.Telegram.BotTokenSecretId, cancellationToken);
        MaxTokenSaved = await secrets.ExistsAsync(Settings.Max.TokenSecretId, cancellationToken);
        EmailPasswordSaved = await secrets.ExistsAsync(Settings.Email.PasswordSecretId, cancellationToken);

        // Existing recipients are keyed by the pair of channel and chat id, so the same id on
        // another channel still counts as a candidate. Only the first 30 remaining chats, in the
        // order GetChatsAsync returns them, are kept.
        var taken = Recipients.Select(r => (r.Channel, r.ChatId)).ToHashSet();
        IReadOnlyList<BotChatRow> chats = await bots.GetChatsAsync(cancellationToken);
        Candidates = chats.Where(c => !taken.Contains((c.Channel, c.ChatId))).Take(30).ToList();
    }
}
