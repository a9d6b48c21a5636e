/*
 * Calls the licensing site over HTTP: each public method posts an anonymous object, serialised
 * with BackupJson, to a fixed relative path and reads the reply into its answer type. PostAsync
 * turns transport, timeout, HTTP status and parse failures into a LicenseOnlineException with
 * readable text, while cancellation by the caller passes through unchanged. One HttpClient with a
 * 30-second timeout, made in the constructor, serves every call until Dispose releases it.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BackupManager.Application.Serialization;
using BackupManager.Core.Licensing;

namespace BackupManager.Infrastructure.Licensing;

/// <summary>
/// The licensing site over HTTP/JSON (BackupJson, camelCase): POST api/v1/keys/paid and
/// api/v1/keys/trial with { product, centerCode, appVersion } answer a <see cref="LicenseKeyAnswer"/>;
/// POST api/v1/checkin with { centerCode, licenseNumber, token, appVersion } answers a
/// <see cref="LicenseCheckinAnswer"/>. A refusal is an HTTP error whose JSON "message" says why.
/// The address is <see cref="DefaultBaseAddress"/> unless MIBETRO_LICENSE_URL gives another.
/// </summary>
public sealed class LicenseOnlineClient : ILicenseOnlineService, IDisposable
{
    public const string DefaultBaseAddress = "https://licensing.example/";
    public const string BaseAddressVariable = "MIBETRO_LICENSE_URL";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;

    public LicenseOnlineClient()
    {
        var address = Environment.GetEnvironmentVariable(BaseAddressVariable);
        // Trailing slashes are trimmed and exactly one added, because relative resolution drops a
        // last segment that lacks one: with a base ending in segment lic, api/v1/checkin resolves
        // under lic only when the slash is there.
        _http = new HttpClient
        {
            BaseAddress = new Uri(string.IsNullOrWhiteSpace(address) ? DefaultBaseAddress : address.TrimEnd('/') + "/"),
            Timeout = Timeout
        };
    }

    /// <summary>
    /// The paid and trial lookups send the same body and differ only in the path.
    /// </summary>
    public Task<LicenseKeyAnswer> FindPaidKeyAsync(SiteProduct product, string centerCode, string appVersion, CancellationToken cancellationToken)
        => PostAsync<LicenseKeyAnswer>("api/v1/keys/paid", new { product, centerCode, appVersion }, cancellationToken);

    public Task<LicenseKeyAnswer> RequestTrialAsync(SiteProduct product, string centerCode, string appVersion, CancellationToken cancellationToken)
        => PostAsync<LicenseKeyAnswer>("api/v1/keys/trial", new { product, centerCode, appVersion }, cancellationToken);

    public Task<LicenseCheckinAnswer> CheckinAsync(string centerCode, string licenseNumber, string? token, string appVersion, CancellationToken cancellationToken)
        => PostAsync<LicenseCheckinAnswer>("api/v1/checkin", new { centerCode, licenseNumber, token, appVersion }, cancellationToken);

    private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken) where T : class
    {
        // The full address is kept so the parse-error text can name it.
        var address = new Uri(_http.BaseAddress!, path);
        string text;
        // A LicenseOnlineException raised inside this block is not one of the caught types, so it
        // leaves unchanged.
        try
        {
            using var content = new StringContent(BackupJson.Serialize(body), Encoding.UTF8, new MediaTypeHeaderValue("application/json"));
            using var response = await _http.PostAsync(address, content, cancellationToken);
            // The body is read before the status check so an error reply's message can be quoted.
            text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // A 403 whose body has a string "message" yields the refusal wording with that
                // text; a body that is not JSON or lacks a string "message" yields the status-code
                // wording with 403.
                throw new LicenseOnlineException(Message(text) is { } refusal
                    ? $"сервис лицензий отказал: {refusal}"
                    : $"сервис лицензий ответил ошибкой HTTP {(int)response.StatusCode}");
            }
        }
        catch (HttpRequestException exception)
        {
            throw new LicenseOnlineException($"нет связи с {_http.BaseAddress}: {exception.Message}", exception);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request is the HttpClient timeout; a cancellation
            // the caller requested is not caught and propagates as is.
            throw new LicenseOnlineException($"{_http.BaseAddress} не ответил за {Timeout.TotalSeconds:0} с", exception);
        }
        try
        {
            // A reply of JSON null is raised as JsonException so it gets the same parse-error
            // text; NotSupportedException covers types the serializer cannot build.
            return BackupJson.Deserialize<T>(text) ?? throw new JsonException("пустой ответ");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw new LicenseOnlineException($"ответ сервиса лицензий не разобран ({address}): {exception.Message}", exception);
        }
    }

    /// <summary>The "message" of an error answer, when it is JSON that has one.</summary>
    private static string? Message(string text)
    {
        try
        {
            // An empty or non-JSON body throws JsonException here and gives null, so the caller
            // falls back to the status code.
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("message", out var message)
                   && message.ValueKind == JsonValueKind.String ? message.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The client is owned here, so Dispose ends it and later calls fail.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
