/*
 * Gives the backup storage operations over a WebDAV server through one HttpClient that sends a
 * Basic authorization header and leaves certificate decisions to the base class. Every public
 * operation first awaits ReadyAsync; UploadAsync does so through EnsureDirectoryAsync. Reads go
 * through PropfindAsync, which turns a 404 into null and parses the multistatus answer into
 * entries with paths relative to the base address. Address builds every request URL from that same
 * base.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// WebDAV over HttpClient (PROPFIND, GET, PUT, DELETE, MOVE, MKCOL) with basic authentication and the
/// certificate pin of the target. The address comes from <see cref="StorageProviderBase.HttpAddress"/>.
/// </summary>
internal sealed class WebDavStorageProvider : StorageProviderBase
{
    private static readonly XNamespace Dav = "DAV:";
    private static readonly HttpMethod Propfind = new("PROPFIND");

    private readonly HttpClient _http;
    private readonly Uri _base;

    public WebDavStorageProvider(StorageTarget target, string password, ILogger logger) : base(target, logger)
    {
        _base = HttpAddress(target);
        var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) };
        // Whether a certificate is accepted is decided only by the base class, from the
        // certificate and the policy errors; the sender and the chain are not looked at.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, errors) => AcceptCertificate(certificate, errors);
        // There is no overall timeout, so a long transfer is bounded only by the cancellation
        // token; the 15-second ConnectTimeout limits only opening the connection.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        // The header goes with every request without waiting for a challenge: the base64 of the
        // UTF-8 bytes of "username:password".
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(target.Username + ":" + password)));
    }

    protected override async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // A Depth 0 PROPFIND of the base address tries the address, the certificate and the
        // credentials in one request; any non-success status throws HttpRequestException.
        using var response = await SendAsync(Propfind, "/", "0", cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public override async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // Depth 1 answers with the folder itself and its direct children, and the folder's own
        // entry is dropped by path. A missing folder gives an empty list here, while
        // ListDirectoriesAsync throws.
        return (await PropfindAsync(folder, "1", cancellationToken) ?? [])
            .Where(entry => !entry.Directory && entry.Path != RemotePath.Normalize(folder))
            .Select(entry => entry.File).ToList();
    }

    public override async Task<IEnumerable<string>> ListDirectoriesAsync(string folder, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        var entries = await PropfindAsync(folder, "1", cancellationToken)
                      ?? throw new DirectoryNotFoundException($"папки «{folder}» на сервере нет");
        return entries.Where(entry => entry.Directory && entry.Path != RemotePath.Normalize(folder))
            .Select(entry => entry.Path).ToList();
    }

    public override async Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // True only when the path exists as a collection: a 404 gives null, and a file gives an
        // entry with Directory false.
        return (await PropfindAsync(path, "0", cancellationToken))?.FirstOrDefault() is { Directory: true };
    }

    public override async Task EnsureDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // Collections are created one at a time in the order FoldersDownTo yields them, because
        // WebDAV refuses MKCOL while the parent collection is missing.
        foreach (var current in FoldersDownTo(path))
        {
            // The trailing slash makes Address end the URL with "/", the collection form; a null
            // depth sends no body.
            using var response = await SendAsync(new HttpMethod("MKCOL"), current + "/", null, cancellationToken);
            // 405: the folder is already there.
            if (response.StatusCode != HttpStatusCode.MethodNotAllowed)
            {
                response.EnsureSuccessStatusCode();
            }
        }
    }

    public override async Task<RemoteFileInfo?> GetFileInfoAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // FullPath and Name are set from the requested path, so the caller gets back the path it
        // asked for rather than the one read from the href.
        return (await PropfindAsync(path, "0", cancellationToken))?.FirstOrDefault() is { Directory: false } entry
            ? entry.File with { FullPath = RemotePath.Normalize(path), Name = RemotePath.GetFileName(path) }
            : null;
    }

    public override async Task UploadAsync(Stream source, string remotePath, long length, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        // Creating the parent chain also awaits ReadyAsync, so the PUT needs no call of its own.
        await EnsureDirectoryAsync(RemotePath.GetParent(remotePath), cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Put, Address(remotePath))
        {
            Content = new StreamContent(source),
        };
        // Content-Length is taken from the caller's length, so the request is not sent chunked.
        request.Content.Headers.ContentLength = length;
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Progress is reported once, with the full length, after the server has accepted the file.
        progress?.Report(length);
    }

    public override async Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await ReadyAsync(cancellationToken);
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed into
        // destination instead of being buffered whole.
        using var response = await _http.GetAsync(Address(remotePath), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        await CopyAsync(body, destination, progress, cancellationToken);
    }

    public override async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        using var response = await SendAsync(HttpMethod.Delete, path, null, cancellationToken);
        // A 404 counts as done, so deleting a file that is already gone does not fail.
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            response.EnsureSuccessStatusCode();
        }
    }

    public override async Task RenameAsync(string from, string to, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        using var request = new HttpRequestMessage(new HttpMethod("MOVE"), Address(from));
        // WebDAV takes the target as an absolute URI in Destination; Overwrite T replaces a file
        // already at the target.
        request.Headers.Add("Destination", Address(to).AbsoluteUri);
        request.Headers.Add("Overwrite", "T");
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public override ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>The URL of a remote path, each name escaped.</summary>
    private Uri Address(string path) => new(_base, string.Join('/',
        RemotePath.Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString))
        + (path.EndsWith('/') ? "/" : string.Empty));

    /// <summary>
    /// A non-null depth marks a PROPFIND: it adds the Depth header and a body that asks only for
    /// type, length and modification time. The request is disposed here, and the caller disposes
    /// the response.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? depth, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, Address(path));
        if (depth is not null)
        {
            request.Headers.Add("Depth", depth);
            request.Content = new StringContent(
                "<?xml version=\"1.0\"?><propfind xmlns=\"DAV:\"><prop><resourcetype/><getcontentlength/><getlastmodified/></prop></propfind>",
                Encoding.UTF8, "application/xml");
        }
        return await _http.SendAsync(request, cancellationToken);
    }

    /// <summary>The entries of a PROPFIND answer; null when the path does not exist.</summary>
    private async Task<List<(string Path, bool Directory, RemoteFileInfo File)>?> PropfindAsync(
        string path, string depth, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(Propfind, path, depth, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        var document = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var basePath = Uri.UnescapeDataString(_base.AbsolutePath);
        return document.Descendants(Dav + "response").Select(entry =>
        {
            // An href may be a full URL or an absolute path; resolving it against the base handles
            // both, and a missing href counts as the root. Example: with a base path of /dav/, the
            // href /dav/daily/a%20b.zip becomes "/dav/daily/a b.zip", and cutting basePath leaves
            // "daily/a b.zip" before normalizing.
            var href = Uri.UnescapeDataString(new Uri(_base, entry.Element(Dav + "href")?.Value ?? "/").AbsolutePath);
            var remote = RemotePath.Normalize(href.StartsWith(basePath, StringComparison.Ordinal) ? href[basePath.Length..] : href);
            var properties = entry.Descendants(Dav + "prop").ToList();
            var modified = properties.Elements(Dav + "getlastmodified").FirstOrDefault()?.Value;
            // An entry is a directory when its resourcetype holds a collection element. A missing
            // or unparsable getcontentlength, as collections usually have, gives size 0. A missing
            // or unparsable getlastmodified gives null, and a time without a zone is taken as UTC.
            return (remote, properties.Elements(Dav + "resourcetype").Elements(Dav + "collection").Any(), new RemoteFileInfo
            {
                Name = RemotePath.GetFileName(remote),
                FullPath = remote,
                SizeBytes = long.TryParse(properties.Elements(Dav + "getcontentlength").FirstOrDefault()?.Value, out var size) ? size : 0,
                ModifiedUtc = DateTimeOffset.TryParse(modified, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
                    ? time.ToUniversalTime() : null,
            });
        }).ToList();
    }
}
