/*
 * Sends one Bot API call over HTTP and turns every outcome into either a TelegramApiResponse or a
 * BackupManagerException. CallAsync takes a cached HttpClient keyed by the certificate pin, posts
 * the JSON body, and bounds both sending and reading with a linked time limit. It then hands the
 * response text to Parse whatever the HTTP status. The bot token is part of the URL, so it is
 * masked as "***" in error details and in the parsed text. Cached clients live until Dispose
 * releases each of them.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using BackupManager.Core.Errors;
using BackupManager.Core.Security;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Notifications;

/// <summary>
/// Calls one Telegram Bot API method: <c>POST {baseUrl}/bot{token}/{method}</c> with a JSON body. A refusal
/// by Telegram comes back as a response with <see cref="TelegramApiResponse.Ok"/> false; a network
/// failure or timeout is thrown as <see cref="BackupManagerException"/>.
/// </summary>
public sealed class TelegramTransport(ILogger<TelegramTransport> logger) : IDisposable
{
    /// <summary>Telegram's own address, used when the settings give none.</summary>
    public const string DefaultApiBase = "https://api.telegram.org";

    /// <summary>
    /// Web defaults give camelCase names. Null properties are left out of the body entirely rather
    /// than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions BodyOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>One client per pinned thumbprint ("" = none), since the pin lives in the handler.</summary>
    private readonly ConcurrentDictionary<string, HttpClient> _clients = new();

    public async Task<TelegramApiResponse> CallAsync(
        string baseUrl, string? certificateThumbprint, string token, string method, object? body,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        var address = string.IsNullOrWhiteSpace(baseUrl) ? DefaultApiBase : baseUrl.Trim().TrimEnd('/');
        var pin = CertificateThumbprint.Normalize(certificateThumbprint) ?? string.Empty;
        // The pin is fixed on the handler when a client is made, so each distinct pin needs its
        // own client; reusing it lets connections pool across calls.
        var client = _clients.GetOrAdd(pin, CreateClient);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{address}/bot{token}/{method}")
        {
            Content = body is null ? null : JsonContent.Create(body, options: BodyOptions),
        };
        // The linked source cancels on the caller's request or after the timeout. Because the
        // client's own timeout is infinite, this is the only time limit, and it covers reading the
        // body too.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        HttpResponseMessage response;
        string text;
        try
        {
            response = await client.SendAsync(request, timeoutSource.Token);
            text = await response.Content.ReadAsStringAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException error) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller did not ask for is reported as a timeout. A caller's
            // cancellation propagates as OperationCanceledException.
            throw new BackupManagerException(ErrorCategory.Timeout, "Telegram не ответил в отведённое время.",
                $"{method} к {address} дольше {timeout.TotalSeconds:0} с.", error);
        }
        catch (HttpRequestException error)
        {
            // Exception messages can carry the request URL with the token, so both the outer and
            // inner message are masked; the inner one follows an arrow.
            throw new BackupManagerException(ErrorCategory.Network,
                "Не удалось связаться с Telegram: проверьте сеть, адрес API и сертификат.",
                $"{method} к {address}: {Mask(error.Message, token)}" +
                (error.InnerException is null ? string.Empty : " → " + Mask(error.InnerException.Message, token)), error);
        }
        // A non-success HTTP status is not thrown. Parse reads Telegram's JSON error body either
        // way.
        using (response)
            return Parse((int)response.StatusCode, Mask(text, token));
    }

    public void Dispose()
    {
        foreach (var client in _clients.Values)
        {
            client.Dispose();
        }
    }

    /// <summary>Bot API answer: <c>{"ok", "result", "description", "error_code"}</c>; anything else is a refusal with the HTTP code.</summary>
    private static TelegramApiResponse Parse(int status, string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // Only an object with a boolean "ok" counts as a Bot API answer; anything else,
            // including invalid JSON, falls through to the fallback below.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("ok", out var ok) && ok.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                // error_code is taken from the body when it is an integer. Otherwise it is null on
                // success and the HTTP status on refusal; for example, {"ok":false} with status
                // 403 gives ErrorCode 403. Result is cloned because the document is disposed on
                // return.
                return new TelegramApiResponse(
                    ok.GetBoolean(),
                    root.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString()! : string.Empty,
                    root.TryGetProperty("error_code", out var c) && c.TryGetInt32(out var code) ? code : ok.GetBoolean() ? null : status,
                    root.TryGetProperty("result", out var result) ? result.Clone() : default);
            }
        }
        catch (JsonException)
        {
        }
        // A 5,000-character HTML page, for example, is cut to its first 200 characters plus an
        // ellipsis.
        var shown = text.Length > 200 ? text[..200] + "…" : text;
        return new TelegramApiResponse(false, $"HTTP {status}, ответ не от Bot API: {shown}", status, default);
    }

    /// <summary>
    /// Skipped for an empty token, since String.Replace rejects an empty search string.
    /// </summary>
    private static string Mask(string text, string token)
        => string.IsNullOrEmpty(token) ? text : text.Replace(token, "***", StringComparison.Ordinal);

    private HttpClient CreateClient(string pin)
    {
        // Pooled connections are replaced after ten minutes, so a long-lived cached client does
        // not keep one connection forever.
        var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) };
        if (pin.Length > 0)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, chain, errors) => Accept(certificate, chain, errors, pin);
        }
        // Infinite, so the linked token in CallAsync alone decides the time limit.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// With a pin, a certificate that fails the usual checks is still accepted when it or one of its chain
    /// carries the pinned thumbprint and it is issued for the address called.
    /// </summary>
    private bool Accept(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors, string pin)
    {
        // A certificate that passes normal validation is accepted without looking at the pin; the
        // pin only widens what is accepted.
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }
        // The pin never overrides a name mismatch or a missing certificate.
        if (certificate is null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
        {
            logger.LogError("Сертификат сервера Telegram не принят: {Errors}", errors);
            return false;
        }
        // The server's own certificate is checked first, then each chain element, so a pin on an
        // issuing certificate also matches.
        var thumbprints = (chain?.ChainElements.Select(e => e.Certificate) ?? []).Prepend(certificate)
            .Select(CertificateThumbprint.Compute).ToList();
        if (thumbprints.Any(actual => CertificateThumbprint.Matches(pin, actual)))
        {
            return true;
        }
        logger.LogError("Сертификат сервера Telegram не принят: ожидался отпечаток {Expected}, получены {Actual} ({Errors})",
            CertificateThumbprint.ForDisplay(pin), string.Join(", ", thumbprints.Select(CertificateThumbprint.ForDisplay)), errors);
        return false;
    }
}
