using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Storage;

/// <summary>
/// What every provider shares: the connection is opened on first use (so that creating a provider
/// never fails on a bad password), connection errors become readable <see cref="BackupManagerException"/>s,
/// and the connection test runs the same steps on every kind.
/// </summary>
internal abstract class StorageProviderBase : IStorageProvider
{
    private bool _connected;

    protected StorageProviderBase(StorageTarget target, ILogger logger)
    {
        Target = target;
        Logger = logger;
    }

    protected StorageTarget Target { get; }

    protected ILogger Logger { get; }

    /// <summary>Why the last server certificate or key was refused; shown instead of the library's text.</summary>
    protected string? IdentityProblem { get; set; }

    /// <summary>Where the provider connects, for the first step of the connection test.</summary>
    protected virtual string Where => Target.Describe();

    /// <summary>Opens the connection and logs in.</summary>
    protected abstract Task ConnectAsync(CancellationToken cancellationToken);

    public abstract Task<IReadOnlyList<RemoteFileInfo>> ListFilesAsync(string folder, CancellationToken cancellationToken);
    public abstract Task<IEnumerable<string>> ListDirectoriesAsync(string folder, CancellationToken cancellationToken);
    public abstract Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken);
    public abstract Task EnsureDirectoryAsync(string path, CancellationToken cancellationToken);
    public abstract Task UploadAsync(Stream source, string remotePath, long length, IProgress<long>? progress = null, CancellationToken cancellationToken = default);
    public abstract Task DownloadAsync(string remotePath, Stream destination, IProgress<long>? progress = null, CancellationToken cancellationToken = default);
    public abstract Task DeleteFileAsync(string path, CancellationToken cancellationToken);
    public abstract Task RenameAsync(string from, string to, CancellationToken cancellationToken);
    public abstract ValueTask DisposeAsync();

    /// <summary>By default the file is looked up in its folder's listing.</summary>
    public virtual async Task<RemoteFileInfo?> GetFileInfoAsync(string path, CancellationToken cancellationToken)
    {
        var name = RemotePath.GetFileName(path);
        return (await ListFilesAsync(RemotePath.GetParent(path), cancellationToken))
            .FirstOrDefault(file => string.Equals(file.Name, name, StringComparison.Ordinal));
    }

    /// <summary>Connects once; a failure is thrown as a readable error and the next call tries again.</summary>
    protected async Task ReadyAsync(CancellationToken cancellationToken)
    {
        if (_connected)
        {
            return;
        }
        try
        {
            await ConnectAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or BackupManagerException))
        {
            var (category, text) = Explain(ex);
            throw new BackupManagerException(category, text,
                $"{Target.Describe()}: {ex.GetType().Name}: {ex.Message}", ex);
        }
        _connected = true;
    }

    public async Task<ConnectionTestResult> TestConnectionAsync(string folder, CancellationToken cancellationToken)
    {
        var steps = new List<ConnectionTestStep>();
        var probe = RemotePath.Combine(folder, $".hub-test-{Guid.NewGuid():N}.tmp");
        var content = Encoding.UTF8.GetBytes("Проверка подключения центра " + DateTimeOffset.UtcNow.ToString("O"));
        var written = false;

        async Task<bool> Step(string name, Func<Task<string?>> action)
        {
            try
            {
                steps.Add(new ConnectionTestStep { Name = name, Success = true, Details = await action() });
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                steps.Add(new ConnectionTestStep { Name = name, Success = false, Details = Explain(ex).Text });
                return false;
            }
        }

        var passed = await Step("Подключение и вход", async () =>
            {
                await ReadyAsync(cancellationToken);
                return Where;
            })
            && await Step($"Папка {folder}", async () =>
            {
                if (await DirectoryExistsAsync(folder, cancellationToken))
                {
                    return "есть";
                }
                await EnsureDirectoryAsync(folder, cancellationToken);
                return "не было — создана";
            })
            && await Step("Запись пробного файла", async () =>
            {
                using var source = new MemoryStream(content);
                await UploadAsync(source, probe, content.Length, null, cancellationToken);
                written = true;
                return RemotePath.GetFileName(probe);
            })
            && await Step("Чтение пробного файла", async () =>
            {
                using var target = new MemoryStream();
                await DownloadAsync(probe, target, null, cancellationToken);
                return target.ToArray().AsSpan().SequenceEqual(content)
                    ? null
                    : throw new IOException($"прочитано {target.Length} байт вместо {content.Length}: файл на хранилище не тот, что записан");
            });

        if (written)
        {
            passed &= await Step("Удаление пробного файла", async () =>
            {
                await DeleteFileAsync(probe, cancellationToken);
                return null;
            });
        }

        return new ConnectionTestResult
        {
            Summary = passed
                ? "Подключение работает: вход, папка, запись, чтение и удаление прошли."
                : "Проверка не пройдена: " + steps.Last(s => !s.Success).Details,
            Steps = steps,
        };
    }

    /// <summary>The error in words for the administrator, with its category.</summary>
    protected (ErrorCategory Category, string Text) Explain(Exception ex)
    {
        var endpoint = $"{Target.Host}:{Target.Port}";
        return ex switch
        {
            BackupManagerException own => (own.Category, own.UserMessage),
            SocketException { SocketErrorCode: SocketError.ConnectionRefused } =>
                (ErrorCategory.Network, $"сервер {endpoint} не принимает подключения: порт закрыт или служба не запущена"),
            SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain } =>
                (ErrorCategory.Network, $"адрес «{Target.Host}» не найден: проверьте, как он написан"),
            SocketException { SocketErrorCode: SocketError.TimedOut } or TimeoutException =>
                (ErrorCategory.Timeout, $"сервер {endpoint} не ответил вовремя"),
            OperationCanceledException => (ErrorCategory.Timeout, $"сервер {endpoint} не ответил вовремя"),
            AuthenticationException when IdentityProblem is not null => (ErrorCategory.Auth, IdentityProblem),
            AuthenticationException => (ErrorCategory.Auth, "защищённое соединение не установлено: " + ex.Message),
            UnauthorizedAccessException => (ErrorCategory.Auth, "нет прав: " + ex.Message),
            HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } =>
                (ErrorCategory.Auth, "сервер не принял имя пользователя или пароль"),
            HttpRequestException { StatusCode: HttpStatusCode.Forbidden } =>
                (ErrorCategory.Auth, "сервер запретил доступ к папке"),
            HttpRequestException { InnerException: { } inner } when inner is not HttpRequestException => Explain(inner),
            IOException { InnerException: { } inner } when inner is SocketException or AuthenticationException => Explain(inner),
            _ when IdentityProblem is not null => (ErrorCategory.Auth, IdentityProblem),
            _ => ExplainProtocol(ex) ?? (ErrorCategory.Network, ex.Message),
        };
    }

    /// <summary>Errors of the provider's own library (a refused password and the like); null for the general text.</summary>
    protected virtual (ErrorCategory, string)? ExplainProtocol(Exception ex) => null;

    /// <summary>
    /// The TLS pin: any certificate when trusted blindly, the pinned one when a thumbprint is set,
    /// otherwise a certificate the system accepts.
    /// </summary>
    protected bool AcceptCertificate(X509Certificate? certificate, SslPolicyErrors errors)
    {
        if (Target.TrustAnyCertificate)
        {
            return true;
        }
        if (certificate is null)
        {
            IdentityProblem = "сервер не предъявил сертификат";
        }
        else if (!string.IsNullOrWhiteSpace(Target.TlsCertificateThumbprint))
        {
            IdentityProblem = CertificateThumbprint.Matches(Target.TlsCertificateThumbprint, CertificateThumbprint.Compute(certificate))
                ? null
                : "сертификат сервера не тот, что запомнен («Доверять серверу»): его подменили или сервер выпустил новый";
        }
        else
        {
            IdentityProblem = errors == SslPolicyErrors.None
                ? null
                : (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)
                      ? "имя в сертификате сервера не совпадает с адресом"
                      : "сертификат сервера выпущен не признанным центром (или самим сервером)")
                  + ": нажмите «Доверять серверу», чтобы запомнить его";
        }
        if (IdentityProblem is not null)
        {
            Logger.LogWarning("Сертификат хранилища {Host} не принят: {Problem}", Target.Host, IdentityProblem);
        }
        return IdentityProblem is null;
    }

    /// <summary>
    /// The address of a WebDAV or S3 server, ending with '/'. A bare host is https, or http on port 80. A host written
    /// with http:// or https:// keeps its scheme and path ("https://nas/remote.php/dav/files/backup")
    /// and takes the target's port unless it names one or the port is the usual 80 or 443.
    /// </summary>
    internal static Uri HttpAddress(StorageTarget target)
    {
        var host = target.Host.Trim();
        var builder = host.Contains("://", StringComparison.Ordinal)
            ? new UriBuilder(host)
            : new UriBuilder(target.Port == 80 ? "http" : "https", host, target.Port > 0 ? target.Port : -1);
        if (builder.Uri.IsDefaultPort && target.Port is > 0 and not (80 or 443))
        {
            builder.Port = target.Port;
        }
        builder.Path = builder.Path.TrimEnd('/') + "/";
        return builder.Uri;
    }

    /// <summary>"/a", "/a/b", … down to the path.</summary>
    protected static IEnumerable<string> FoldersDownTo(string path)
    {
        var current = "/";
        foreach (var part in RemotePath.Normalize(path).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            yield return current = RemotePath.Combine(current, part);
        }
    }

    /// <summary>Copies a stream, reporting the bytes so far.</summary>
    protected static async Task CopyAsync(Stream source, Stream target, IProgress<long>? progress, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            total += read;
            progress?.Report(total);
        }
    }

    /// <summary>Reports library progress as bytes so far, on the calling thread.</summary>
    protected sealed class BytesProgress<T>(IProgress<long> target, Func<T, long> bytes) : IProgress<T>
    {
        public void Report(T value) => target.Report(bytes(value));
    }
}
