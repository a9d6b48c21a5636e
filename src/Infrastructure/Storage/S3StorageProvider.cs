/*
 * Maps the storage-provider operations onto one S3 bucket through the AWS SDK client, configured
 * once in the constructor. Paths become object keys without the leading '/', and folders become
 * key prefixes ending in '/'. Listings page through a delimited request in ListAsync, so only one
 * folder level comes back. A rename is a copy followed by a delete. When the target trusts any
 * certificate or has a pin, the SDK's HTTP clients come from PinnedClients, whose callback defers
 * to the base class's AcceptCertificate.
 */
using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// An S3 bucket (Yandex Object Storage and compatibles): the host is the service address, path-style
/// requests, user name = access key id, password = secret key. A remote path is the object key
/// without its leading '/'; a folder is a key prefix, made visible by an empty "folder/" object.
/// </summary>
internal sealed class S3StorageProvider : StorageProviderBase
{
    private readonly AmazonS3Client _client;
    private readonly string _bucket;

    public S3StorageProvider(StorageTarget target, string password, ILogger logger) : base(target, logger)
    {
        // A missing bucket is kept as empty, so ConnectAsync reports it as a validation error
        // instead of the constructor failing.
        _bucket = target.S3Bucket ?? string.Empty;
        var config = new AmazonS3Config
        {
            ServiceURL = HttpAddress(target).AbsoluteUri,
            ForcePathStyle = true,
            AuthenticationRegion = target.S3Region,
            // Compatible services do not all know the newer checksums.
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            MaxErrorRetry = 1,
        };
        // Without trust-any or a pin, the SDK's default HTTP client and certificate validation are
        // used.
        if (target.TrustAnyCertificate || !string.IsNullOrWhiteSpace(target.TlsCertificateThumbprint))
        {
            // Passing this provider lets each client's callback reach its AcceptCertificate and
            // the target settings behind it.
            config.HttpClientFactory = new PinnedClients(this);
        }
        _client = new AmazonS3Client(new BasicAWSCredentials(target.Username, password), config);
        // The copy source of a rename goes with plain '/' (S3 takes both forms; some compatibles only this one).
        _client.BeforeRequestEvent += (_, e) =>
        {
            // Any "%2F" in the copy header, in either case, becomes '/', so "bucket/a%2Fb.zip"
            // turns into "bucket/a/b.zip".
            if (e is WebServiceRequestEventArgs { Headers: var headers } && headers.TryGetValue("x-amz-copy-source", out var source))
            {
                headers["x-amz-copy-source"] = source.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase);
            }
        };
    }

    protected override async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Checked before any request is sent.
        if (_bucket.Length == 0)
        {
            throw new BackupManagerException(ErrorCategory.Validation, "не указан бакет S3", "S3Bucket is empty");
        }
        // A one-key listing checks that the bucket and the credentials work. Failures surface as
        // SDK exceptions that ExplainProtocol can classify.
        await _client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = _bucket, MaxKeys = 1 }, cancellationToken);
    }

    public override async Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string folder, CancellationToken cancellationToken)
    {
        var files = new List<RemoteFileInfo>();
        // ReadyAsync is awaited inside ListAsync before the first page is fetched.
        await foreach (var page in ListAsync(folder, cancellationToken))
        {
            // Keys ending in '/' are folder marker objects and are skipped. A missing size counts
            // as 0, and times are converted to UTC.
            files.AddRange((page.S3Objects ?? []).Where(item => !item.Key.EndsWith('/')).Select(item => new RemoteFileInfo
            {
                Name = RemotePath.GetFileName(item.Key),
                FullPath = RemotePath.Normalize(item.Key),
                SizeBytes = item.Size ?? 0,
                ModifiedUtc = item.LastModified is { } modified ? new DateTimeOffset(modified.ToUniversalTime()) : null,
            }));
        }
        return files;
    }

    public override async Task<IEnumerable<string>> ListDirectoriesAsync(string folder, CancellationToken cancellationToken)
    {
        var directories = new List<string>();
        await foreach (var page in ListAsync(folder, cancellationToken))
        {
            // Common prefixes are the next-level folders. For example, listing "backups" over the
            // key "backups/a/1.zip" yields "backups/a/", which is then normalized.
            directories.AddRange((page.CommonPrefixes ?? []).Select(RemotePath.Normalize));
        }
        return directories;
    }

    public override async Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // An empty prefix is the bucket root and always exists. Otherwise any key under the prefix
        // counts, whether a marker object or a file.
        var prefix = Prefix(path);
        return prefix.Length == 0 || (await _client.ListObjectsV2Async(
            new ListObjectsV2Request { BucketName = _bucket, Prefix = prefix, MaxKeys = 1 }, cancellationToken)).KeyCount > 0;
    }

    public override async Task EnsureDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        // Only when no key has the prefix is an empty "folder/" object written. The root never
        // reaches this, since its check returns true.
        if (!await DirectoryExistsAsync(path, cancellationToken))
        {
            await _client.PutObjectAsync(new PutObjectRequest
            {
                BucketName = _bucket, Key = Prefix(path), InputStream = new MemoryStream(), UseChunkEncoding = false,
            }, cancellationToken);
        }
    }

    public override async Task<RemoteFileInfo?> GetFileInfoAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        try
        {
            // A metadata-only request; a 404 gives null instead of an error.
            var metadata = await _client.GetObjectMetadataAsync(_bucket, Key(path), cancellationToken);
            return new RemoteFileInfo
            {
                Name = RemotePath.GetFileName(path),
                FullPath = RemotePath.Normalize(path),
                SizeBytes = metadata.ContentLength,
                ModifiedUtc = metadata.LastModified is { } modified ? new DateTimeOffset(modified.ToUniversalTime()) : null,
            };
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public override async Task UploadAsync(Stream source, string remotePath, long length, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await ReadyAsync(cancellationToken);
        // AutoCloseStream false leaves the stream with the caller, and chunk encoding is off. The
        // length is set from the argument, so the SDK need not measure the stream.
        var request = new PutObjectRequest
        {
            BucketName = _bucket, Key = Key(remotePath), InputStream = source, AutoCloseStream = false, UseChunkEncoding = false,
        };
        request.Headers.ContentLength = length;
        if (progress is not null)
        {
            // Reports the cumulative byte count of each progress event.
            request.StreamTransferProgress += (_, e) => progress.Report(e.TransferredBytes);
        }
        await _client.PutObjectAsync(request, cancellationToken);
    }

    public override async Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress = null, CancellationToken cancellationToken = default)
    {
        await ReadyAsync(cancellationToken);
        // The response is disposed after the copy, which closes its stream.
        using var response = await _client.GetObjectAsync(_bucket, Key(remotePath), cancellationToken);
        await CopyAsync(response.ResponseStream, destination, progress, cancellationToken);
    }

    public override async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        await _client.DeleteObjectAsync(_bucket, Key(path), cancellationToken);
    }

    public override async Task RenameAsync(string from, string to, CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // The copy runs before the delete. If the copy fails, the source is untouched; if the
        // delete fails, the object exists under both keys.
        await _client.CopyObjectAsync(_bucket, Key(from), _bucket, Key(to), cancellationToken);
        await _client.DeleteObjectAsync(_bucket, Key(from), cancellationToken);
    }

    /// <summary>
    /// NoSuchBucket is a validation error. Bad key ids, bad signatures and any 403 are Auth.
    /// Service errors that wrap network, I/O or cancellation failures are explained from the inner
    /// exception, and anything else returns null.
    /// </summary>
    protected override (ErrorCategory, string)? ExplainProtocol(Exception ex) => ex switch
    {
        AmazonS3Exception { ErrorCode: "NoSuchBucket" } => (ErrorCategory.Validation, $"бакета «{_bucket}» нет на сервере"),
        AmazonS3Exception { ErrorCode: "InvalidAccessKeyId" or "SignatureDoesNotMatch" } or AmazonS3Exception { StatusCode: HttpStatusCode.Forbidden } =>
            (ErrorCategory.Auth, "сервер не принял ключ доступа или секретный ключ"),
        AmazonServiceException { InnerException: HttpRequestException or IOException or OperationCanceledException } =>
            Explain(ex.InnerException),
        _ => null,
    };

    public override ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// For example, "/backups/a.zip" becomes "backups/a.zip".
    /// </summary>
    private static string Key(string path) => RemotePath.Normalize(path).TrimStart('/');

    /// <summary>
    /// For example, "/backups" becomes "backups/", while a path whose key is empty gives "" for the
    /// bucket root.
    /// </summary>
    private static string Prefix(string folder) => Key(folder) is { Length: > 0 } key ? key + "/" : string.Empty;

    /// <summary>The pages of a listing of one folder level.</summary>
    private async IAsyncEnumerable<ListObjectsV2Response> ListAsync(string folder,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await ReadyAsync(cancellationToken);
        // The "/" delimiter folds deeper keys into CommonPrefixes, keeping the listing to one
        // level.
        var request = new ListObjectsV2Request { BucketName = _bucket, Prefix = Prefix(folder), Delimiter = "/" };
        ListObjectsV2Response page;
        do
        {
            page = await _client.ListObjectsV2Async(request, cancellationToken);
            // Each page is yielded before the next request, so a consumer that stops early avoids
            // later requests.
            yield return page;
            // The loop ends when IsTruncated is anything but true, null included.
            request.ContinuationToken = page.NextContinuationToken;
        }
        while (page.IsTruncated == true);
    }

    /// <summary>HTTP clients that check the server's certificate against the target's pin.</summary>
    private sealed class PinnedClients(S3StorageProvider owner) : HttpClientFactory
    {
        public override HttpClient CreateHttpClient(IClientConfig clientConfig)
        {
            // Each client the SDK asks for gets a new handler. The callback ignores the chain and
            // passes only the certificate and the policy errors.
            var handler = new SocketsHttpHandler();
            handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, errors) => owner.AcceptCertificate(certificate, errors);
            return new HttpClient(handler);
        }
    }
}
