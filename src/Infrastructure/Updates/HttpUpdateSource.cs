using BackupManager.Core.Updates;

namespace BackupManager.Infrastructure.Updates;

/// <summary>
/// Reads manifests from the update site over HTTP: <c>GET {base}/{product}.json</c>. The base address is
/// <see cref="DefaultBaseAddress"/> unless the environment variable <c>MIBETRO_UPDATE_URL</c> gives another.
/// </summary>
public sealed class HttpUpdateSource : IUpdateSource
{
    /// <summary>The local stand-in of the update site (stubs/update_site.py); the maker's address is not known here.</summary>
    public const string DefaultBaseAddress = "http://127.0.0.1:8705/";

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Uri _baseAddress;

    public HttpUpdateSource()
    {
        var configured = Environment.GetEnvironmentVariable("MIBETRO_UPDATE_URL");
        _baseAddress = new Uri((string.IsNullOrWhiteSpace(configured) ? DefaultBaseAddress : configured.Trim()).TrimEnd('/') + "/");
    }

    public async Task<string> GetManifestAsync(string product, CancellationToken cancellationToken)
    {
        using var response = await Client.GetAsync(new Uri(_baseAddress, Uri.EscapeDataString(product) + ".json"), cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"сайт обновлений ответил HTTP {(int)response.StatusCode} ({response.ReasonPhrase}) на {_baseAddress}{product}.json",
                null, response.StatusCode);
        }
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }
}
