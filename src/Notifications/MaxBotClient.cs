/*
 * Sends notifications to Max bot recipients and reads the bot's incoming events over HTTP.
 * CallAsync is the only path to the API. It takes the shared HttpClient from GetClientAsync, sends
 * optional JSON with the token in the Authorization header, turns timeouts and network failures
 * into BackupManagerException, and wraps the reply in MaxApiResponse with the token masked.
 * SendAsync turns that response into a DeliveryResult: delivered, retry, or permanent failure.
 * GetUpdatesAsync throws on any non-2xx status and passes the body to MaxUpdates.Parse, which
 * keeps one BotChat per address. The HttpClient is cached under a semaphore and rebuilt only when
 * the normalized certificate thumbprint changes.
 */
namespace BackupManager.Hub.Notifications;

using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using Microsoft.Extensions.Logging;

/// <summary>
/// Клиент Bot API Max для рассылки уведомлений и получения событий бота.
/// </summary>
public sealed class MaxBotClient(ILogger<MaxBotClient> logger, HttpMessageHandler? handler) : IDisposable
{
    public const string DefaultApiBase = "https://platform-api.max.ru";

    /// <summary>
    /// Outgoing text is passed through TelegramDelivery.Shorten with this value as the limit.
    /// </summary>
    public const int MaxTextLength = 4000;

    private readonly ILogger<MaxBotClient> _logger = logger;
    /// <summary>
    /// When set, this handler replaces the sockets handler. Clients built on it do not dispose it,
    /// so it can outlive client rebuilds.
    /// </summary>
    private readonly HttpMessageHandler? _testHandler = handler;
    /// <summary>
    /// Serializes the check, rebuild and store of _httpClient, so concurrent calls never build two
    /// clients or read a half-replaced one.
    /// </summary>
    private readonly SemaphoreSlim _clientLock = new(1, 1);
    private HttpClient? _httpClient;
    /// <summary>
    /// Normalized thumbprint the current client was built for. Null is a valid value meaning
    /// default validation, so _clientCreated separately records that a client exists.
    /// </summary>
    private string? _clientThumbprint;
    private bool _clientCreated;

    public MaxBotClient(ILogger<MaxBotClient> logger)
        : this(logger, null)
    {
    }

    public async Task<MaxApiResponse> CallAsync(
        string baseUrl,
        string? certificateThumbprint,
        string token,
        HttpMethod method,
        string pathAndQuery,
        object? payload,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var address = string.IsNullOrWhiteSpace(baseUrl) ? DefaultApiBase : baseUrl.Trim().TrimEnd('/');
        var client = await GetClientAsync(address, certificateThumbprint, cancellationToken);
        using var request = new HttpRequestMessage(method, address + "/" + pathAndQuery.TrimStart('/'))
        {
            Content = payload is null ? null : JsonContent.Create(payload),
        };
        // The token is sent as the raw header value, with no scheme prefix or header-format
        // checks.
        request.Headers.TryAddWithoutValidation("Authorization", token);
        // The linked source cancels on either the caller's token or the timeout. The timeout
        // covers only SendAsync, because the body is read below with the caller's token alone.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, timeoutSource.Token);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate unchanged. Only a cancel
            // caused by the timeout becomes a Timeout error.
            throw new BackupManagerException(
                ErrorCategory.Timeout,
                "Max не ответил в отведённое время.",
                $"Запрос {method} {pathAndQuery} к {address} превысил {timeout.TotalSeconds:0} с.",
                exception);
        }
        catch (HttpRequestException exception)
        {
            // The technical text adds the inner exception's message after an arrow when there is
            // one.
            throw new BackupManagerException(
                ErrorCategory.Network,
                "Не удалось связаться с Max: проверьте подключение к сети, адрес API и сертификат.",
                $"Запрос {method} {pathAndQuery} к {address} не выполнен: {exception.GetType().Name}: {exception.Message}" +
                (exception.InnerException is null ? string.Empty : " → " + exception.InnerException.Message),
                exception);
        }
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The token is masked before the body is stored, so RawBody and Describe never repeat
            // it into logs or error texts.
            body = body.Replace(token, "***", StringComparison.Ordinal);
            // Only the delta form of Retry-After is kept; a date-form header gives null.
            return MaxApiResponse.From(
                (int)response.StatusCode,
                body,
                response.Headers.RetryAfter?.Delta);
        }
    }

    public async Task<DeliveryResult> SendAsync(
        string baseUrl,
        string? certificateThumbprint,
        string token,
        string address,
        string text,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // A "chat:" prefix, in any case, marks a group chat id taken from the rest of the string;
        // otherwise the whole address is a user id. For example, "chat:-123" gives chat_id=-123
        // and "456" gives user_id=456.
        var query = address.StartsWith("chat:", StringComparison.OrdinalIgnoreCase)
            ? "chat_id=" + Uri.EscapeDataString(address["chat:".Length..])
            : "user_id=" + Uri.EscapeDataString(address);
        try
        {
            // The payload asks Max to notify the recipient and carries the text cut to
            // MaxTextLength.
            var response = await CallAsync(
                baseUrl,
                certificateThumbprint,
                token,
                HttpMethod.Post,
                "messages?" + query,
                new { text = TelegramDelivery.Shorten(text, MaxTextLength), notify = true },
                timeout,
                cancellationToken);
            if (response.Ok)
            {
                return DeliveryResult.Delivered;
            }
            var reason = $"Max ответил: HTTP {response.StatusCode}, {response.Describe()}";
            // 429 means retry later, after the server's Retry-After delta or 30 seconds when none
            // was sent.
            if (response.StatusCode == 429)
            {
                var wait = response.RetryAfter ?? TimeSpan.FromSeconds(30);
                _logger.LogWarning("Max просит подождать {Seconds} с перед сообщением получателю {Address}", wait.TotalSeconds, address);
                return DeliveryResult.Retry(reason, wait);
            }
            // Other 4xx statuses are treated as permanent. 5xx and any other non-2xx status fall
            // through to a retry without an explicit delay.
            if (response.StatusCode is >= 400 and < 500)
            {
                _logger.LogWarning(
                    "Сообщение в Max получателю {Address} не доставлено и повторяться не будет: {Error}", address, reason);
                return DeliveryResult.Failed(reason);
            }
            _logger.LogWarning("Сообщение в Max получателю {Address} не доставлено, будет повторено: {Error}", address, reason);
            return DeliveryResult.Retry(reason);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Every exception, including the Timeout and Network errors thrown by CallAsync,
            // becomes a retry. Only cancellation requested through the caller's token escapes the
            // filter.
            _logger.LogWarning(exception, "Сообщение в Max получателю {Address} не отправлено, будет повторено", address);
            return DeliveryResult.Retry(TelegramDelivery.Describe(exception));
        }
    }

    /// <summary>
    /// Получает новые события: нажатия «Начать» и входящие сообщения. <paramref name="marker"/> — позиция из
    /// прошлого ответа; передаётся, только если задана.
    /// </summary>
    public async Task<MaxUpdates> GetUpdatesAsync(
        string baseUrl,
        string? certificateThumbprint,
        string token,
        long? marker,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Asks for up to 100 events without long polling, limited to the two parsed types. The
        // marker is formatted with invariant culture so its digits are never localized.
        var query = "updates?limit=100&timeout=0&types=bot_started,message_created" +
            (marker is { } position ? "&marker=" + position.ToString(CultureInfo.InvariantCulture) : string.Empty);
        var response = await CallAsync(
            baseUrl, certificateThumbprint, token, HttpMethod.Get, query, payload: null, timeout, cancellationToken);
        if (!response.Ok)
        {
            // 401 is classed as Validation with a hint about the token. Every other failure is
            // classed as Network.
            throw new BackupManagerException(
                response.StatusCode == 401 ? ErrorCategory.Validation : ErrorCategory.Network,
                response.StatusCode == 401
                    ? "Max не принял токен бота: проверьте, что вставили его целиком."
                    : "Max не отдал список событий бота.",
                $"GET /updates: HTTP {response.StatusCode}, {response.Describe()}");
        }
        return MaxUpdates.Parse(response.Body);
    }

    /// <summary>
    /// Отдаёт клиент для сервера Max. Сменился отпечаток — клиент пересоздаётся. Если отпечаток задан,
    /// сертификат с ошибками проверки принимается, только когда отпечаток совпадает с сертификатом сервера
    /// или одним из сертификатов его цепочки, а имя в сертификате совпадает с адресом сервера.
    /// </summary>
    private async Task<HttpClient> GetClientAsync(string baseUrl, string? thumbprint, CancellationToken cancellationToken)
    {
        await _clientLock.WaitAsync(cancellationToken);
        try
        {
            var normalized = CertificateThumbprint.Normalize(thumbprint);
            // Reuse needs an existing client built for the same normalized thumbprint; null equals
            // null here.
            if (_clientCreated && _httpClient is not null && string.Equals(_clientThumbprint, normalized, StringComparison.Ordinal))
            {
                return _httpClient;
            }
            // The previous client is disposed before its replacement is built.
            _httpClient?.Dispose();
            if (_testHandler is not null)
            {
                _httpClient = new HttpClient(_testHandler, disposeHandler: false);
            }
            else
            {
                // Pooled connections are recycled after ten minutes instead of being kept for the
                // client's whole lifetime.
                var socketsHandler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) };
                // The callback is installed only when a thumbprint is configured; otherwise the
                // platform's default certificate validation applies. baseUrl is captured only for
                // log messages.
                if (normalized is not null)
                {
                    socketsHandler.SslOptions.RemoteCertificateValidationCallback =
                        (_, certificate, chain, errors) => AcceptCertificate(certificate, chain, errors, normalized, baseUrl);
                }
                _httpClient = new HttpClient(socketsHandler);
            }
            _clientThumbprint = normalized;
            _clientCreated = true;
            return _httpClient;
        }
        finally
        {
            _clientLock.Release();
        }
    }

    private bool AcceptCertificate(
        System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
        System.Security.Cryptography.X509Certificates.X509Chain? chain,
        System.Net.Security.SslPolicyErrors errors,
        string expected,
        string baseUrl)
    {
        // Decision order: no errors accepts; a missing certificate rejects; a name mismatch
        // rejects even if the thumbprint would match. Otherwise the certificate is accepted when
        // the expected thumbprint matches the server certificate or any chain element, for example
        // a self-signed server whose own thumbprint is configured.
        if (errors == System.Net.Security.SslPolicyErrors.None)
        {
            return true;
        }
        if (certificate is null)
        {
            _logger.LogError("Сервер Max {BaseUrl} не предъявил сертификат", baseUrl);
            return false;
        }
        if ((errors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
        {
            _logger.LogError("Сертификат сервера Max {BaseUrl} выдан на другое имя ({Errors})", baseUrl, errors);
            return false;
        }
        // The server certificate comes first, then every chain element, so a pinned root or
        // intermediate is also accepted.
        var chainThumbprints = new List<string> { CertificateThumbprint.Compute(certificate) };
        if (chain?.ChainElements is not null)
        {
            chainThumbprints.AddRange(chain.ChainElements.Select(e => CertificateThumbprint.Compute(e.Certificate)));
        }
        if (chainThumbprints.Any(actual => CertificateThumbprint.Matches(expected, actual)))
        {
            return true;
        }
        // Expected and received thumbprints are logged in display form to help compare them with
        // the configuration.
        _logger.LogError(
            "Сертификат сервера Max {BaseUrl} не принят: ожидался отпечаток {Expected} в цепочке, получены {Actual} ({Errors})",
            baseUrl,
            CertificateThumbprint.ForDisplay(expected),
            string.Join(", ", chainThumbprints.Select(CertificateThumbprint.ForDisplay)),
            errors);
        return false;
    }

    public void Dispose()
    {
        // Disposes the cached client, if one was built, and the lock; the client must not be used
        // afterwards.
        _httpClient?.Dispose();
        _clientLock.Dispose();
    }
}

/// <summary>
/// Ответ API: статус, разобранное тело и код ошибки. Исходный текст ответа сохраняется для диагностики.
/// </summary>
public sealed record MaxApiResponse(
    int StatusCode,
    JsonElement Body,
    string? ErrorCode,
    string? ErrorMessage,
    string RawBody,
    TimeSpan? RetryAfter)
{
    /// <summary>
    /// Any 2xx is success; redirects and 1xx count as failures.
    /// </summary>
    public bool Ok => StatusCode is >= 200 and < 300;

    public string Describe()
    {
        if (ErrorCode is null && ErrorMessage is null)
        {
            // Without a parsed code or message, the raw body is shown cut to 300 characters plus
            // an ellipsis. A JSON parse failure sets ErrorMessage, so it appears here as "без
            // кода: ответ не разобран…".
            return "ответ: " + (RawBody.Length > 300 ? RawBody[..300] + "…" : RawBody);
        }
        return (ErrorCode ?? "без кода") + ": " + (ErrorMessage ?? "без сообщения");
    }

    public static MaxApiResponse From(int statusCode, string body, TimeSpan? retryAfter)
    {
        // An empty or unparseable body leaves Body as default, whose ValueKind is Undefined;
        // MaxUpdates.Parse then returns no chats and no marker.
        var parsed = default(JsonElement);
        string? errorCode = null;
        string? errorMessage = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                // Clone is needed because the document and its buffers are released when the using
                // block ends.
                parsed = document.RootElement.Clone();
                if (parsed.ValueKind == JsonValueKind.Object)
                {
                    // code and message are read only when they are strings; other kinds leave them
                    // null.
                    errorCode = parsed.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                    errorMessage = parsed.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                }
            }
            catch (JsonException exception)
            {
                errorMessage = "ответ не разобран как JSON: " + exception.Message;
            }
        }
        return new MaxApiResponse(statusCode, parsed, errorCode, errorMessage, body, retryAfter);
    }
}
/// <summary>
/// Recipients found in one batch of events, plus the marker from that response to pass to the next
/// GetUpdatesAsync call.
/// </summary>
public sealed record MaxUpdates(IReadOnlyList<BotChat> Chats, long? Marker)
{
    /// <summary>
    /// Собирает получателей из событий: <c>bot_started</c> — нажатие «Начать», <c>message_created</c> —
    /// входящее сообщение. Для сообщения в групповом чате адресом становится чат, иначе — отправитель.
    /// </summary>
    public static MaxUpdates Parse(JsonElement body)
    {
        // Keyed ordinally by address, so repeated events from one recipient collapse into one
        // entry, and the later event's title and reason win.
        var chats = new Dictionary<string, BotChat>(StringComparer.Ordinal);
        long? marker = null;
        if (body.ValueKind != JsonValueKind.Object)
        {
            return new MaxUpdates(Array.Empty<BotChat>(), null);
        }
        // The marker is kept only when it is a number that fits in Int64.
        if (body.TryGetProperty("marker", out var m) && m.ValueKind == JsonValueKind.Number && m.TryGetInt64(out var value))
        {
            marker = value;
        }
        // A missing or non-array updates field still returns the marker, so polling can move on.
        if (!body.TryGetProperty("updates", out var updates) || updates.ValueKind != JsonValueKind.Array)
        {
            return new MaxUpdates(Array.Empty<BotChat>(), marker);
        }
        foreach (var update in updates.EnumerateArray())
        {
            var type = Text(update, "update_type");
            string? reason;
            string? address;
            JsonElement sender;
            if (type == "bot_started" && update.TryGetProperty("user", out sender))
            {
                address = Id(sender, "user_id");
                reason = "нажал «Начать»";
            }
            else if (type == "message_created" && update.TryGetProperty("message", out var message)
                && message.TryGetProperty("sender", out sender))
            {
                // For a message, the reason is the message text, or null when there is no body or
                // text.
                reason = message.TryGetProperty("body", out var content) ? Text(content, "text") : null;
                var recipient = message.TryGetProperty("recipient", out var r) ? r : default;
                // The chat id is used only for a recipient with chat_type "chat"; otherwise the
                // sender is addressed. A group without chat_id yields "chat:", which is skipped
                // below.
                address = recipient.ValueKind == JsonValueKind.Object && Text(recipient, "chat_type") == "chat"
                    ? "chat:" + Id(recipient, "chat_id")
                    : Id(sender, "user_id");
            }
            else
            {
                continue;
            }
            // Events without a usable address are dropped.
            if (string.IsNullOrWhiteSpace(address) || address == "chat:")
            {
                continue;
            }
            // The title is the first and last name joined by a space, skipping blank parts. It
            // falls back to the sender's name field and finally to the address.
            var nameParts = new[] { Text(sender, "first_name"), Text(sender, "last_name") }.Where(p => !string.IsNullOrWhiteSpace(p));
            var title = string.Join(' ', nameParts);
            if (string.IsNullOrWhiteSpace(title))
            {
                title = Text(sender, "name") ?? address;
            }
            // The username may be null when the sender has none as a string.
            chats[address] = new BotChat(HubChannel.Max, address, title, Text(sender, "username"), reason);
        }
        return new MaxUpdates(chats.Values.ToList(), marker);
    }

    /// <summary>
    /// Returns null for non-object elements and for missing or non-string properties, so callers
    /// can chain lookups on default elements.
    /// </summary>
    private static string? Text(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(property, out var value)
           && value.ValueKind == JsonValueKind.String
               ? value.GetString()
               : null;

    /// <summary>
    /// Идентификатор может прийти числом или строкой; в обоих случаях он возвращается строкой.
    /// </summary>
    private static string? Id(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetInt64().ToString(CultureInfo.InvariantCulture),
                _ => null,
            }
            : null;
}
