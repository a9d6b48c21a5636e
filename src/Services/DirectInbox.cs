/*
 * Serves clients on the local network an HTTP view of one folder, /reports, kept on disk under the
 * hub's data directory, and AsStorage presents that same folder to the hub as a storage of kind
 * HubDirect. HandleAsync rejects non-local addresses, counts attempts per address in _failures,
 * checks the connection code, and then picks a handler from the method and the path after
 * /direct/v1. Handlers map remote paths to disk through FileOnDisk and FolderOnDisk and refuse by
 * throwing DirectRequestException, which HandleAsync turns into a plain-text status reply. Writes
 * ending in .report.json or .request.json wake CollectTrigger.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using BackupManager.Application.Serialization;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

public sealed class DirectInbox
{
    /// <summary>
    /// The same id names the storage in AsStorage and selects its password secret through
    /// PasswordSecretFor.
    /// </summary>
    public const string StorageId = "direct";

    public const int MaxFailures = 5;

    public static readonly TimeSpan LockoutTime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Compared with the number of files already in the reports folder, and only when an upload
    /// would create a new name; replacing an existing file is never refused by it.
    /// </summary>
    public const int MaxFiles = 5000;

    private const long MiB = 1024 * 1024;

    /// <summary>
    /// 8 MiB is 8,388,608 bytes; a body of exactly that size is accepted and one byte more is
    /// refused.
    /// </summary>
    private const long MaxFileBytes = 8 * MiB;

    /// <summary>
    /// The only folder clients can see; every file path must have it as its parent.
    /// </summary>
    private static readonly string ReportsFolder = RemotePath.Combine("/", "reports");

    private readonly HubPaths _paths;

    private readonly HubDirectAccess _access;

    private readonly CollectTrigger _trigger;

    private readonly TimeProvider _timeProvider;

    private readonly ILogger<DirectInbox> _logger;

    /// <summary>
    /// Keyed by remote address. An entry lives until a correct code removes it; an expired one is
    /// not dropped but reset to 1 by the next attempt from that address.
    /// </summary>
    private readonly ConcurrentDictionary<IPAddress, (int Count, DateTimeOffset Until)> _failures = [];

    public DirectInbox(HubPaths paths, HubDirectAccess access, CollectTrigger trigger, TimeProvider timeProvider, ILogger<DirectInbox> logger)
    {
        _paths = paths;
        _access = access;
        _trigger = trigger;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public string RootDirectory => Path.Combine(_paths.DataDirectory, "inbox");

    /// <summary>
    /// Creates the reports folder first so the storage points at an existing folder even before any
    /// upload.
    /// </summary>
    public HubStorageSettings AsStorage()
    {
        Directory.CreateDirectory(Path.Combine(RootDirectory, "reports"));
        return HubStorageSettings.Default with
        {
            Id = StorageId,
            Name = "приём напрямую",
            Kind = StorageKind.HubDirect,
            Host = RootDirectory,
            Port = 0,
            Username = string.Empty,
            PasswordSecretId = HubStorageSettings.PasswordSecretFor(StorageId),
            RemoteRootPath = "/",
            SearchDepth = 0
        };
    }

    /// <summary>
    /// Checks run in a fixed order: address, attempt count, code, then dispatch; a refused request
    /// gets its reply here and never reaches a handler.
    /// </summary>
    public async Task HandleAsync(HttpContext context)
    {
        var cancellationToken = context.RequestAborted;
        var address = context.Connection.RemoteIpAddress;

        if (!HubDirectAccess.IsLocalNetwork(address))
        {
            _logger.LogWarning("Приём напрямую: отказ адресу {Address} — он не из локальной сети", address);
            await ReplyAsync(context, StatusCodes.Status403Forbidden, "Центр принимает программы только из локальной сети.");
            return;
        }

        var now = _timeProvider.GetUtcNow();
        // Each attempt is counted before its code is checked, so attempts checked at the same time
        // can't all pass the lock; a good code clears the count below. Blocks once five attempts
        // have been counted and their window has not ended; attempts during a lock do not move its
        // end. Once Until passes, the next attempt starts the count again at 1.
        var record = _failures.AddOrUpdate(address, (1, now + LockoutTime), (_, stored) => stored.Until > now
            ? (stored.Count + 1, stored.Count >= MaxFailures ? stored.Until : now + LockoutTime)
            : (1, now + LockoutTime));
        // The sixth attempt inside a window is the first refused; a correct code on the fifth
        // attempt still passes, since its count is 5 and the entry is then removed.
        if (record.Count > MaxFailures)
        {
            await ReplyAsync(context, StatusCodes.Status429TooManyRequests, $"С этого адреса слишком много неверных кодов подключения. Попробуйте после {record.Until.ToLocalTime():HH:mm}.");
            return;
        }

        if (!await _access.IsAuthorizedAsync(context.Request.Headers.Authorization, cancellationToken))
        {
            // Failures less than 15 minutes apart add up: bad codes at 10:00, 10:10, 10:20, 10:30
            // and 10:40 lock the address until 10:55.
            _logger.LogWarning("Приём напрямую: неверный код подключения с адреса {Address} ({Failures} из {Max})", address, record.Count, MaxFailures);
            await ReplyAsync(context, StatusCodes.Status401Unauthorized, "Код подключения не подходит — возьмите новый в центре: Настройки → Хранилища.");
            return;
        }

        // Success clears the address's count entirely, so earlier bad codes no longer count
        // towards a lock.
        _failures.TryRemove(address, out _);
        // Assumes the route only sends paths under /direct/v1; for /direct/v1/list the action is
        // /list. A known action with another method, such as POST /list, falls to the 404 branch.
        var action = context.Request.Path.Value!["/direct/v1".Length..];
        var method = context.Request.Method;

        try
        {
            switch (action)
            {
                case "/ping" when HttpMethods.IsGet(method):
                    context.Response.StatusCode = StatusCodes.Status204NoContent;
                    break;

                case "/list" when HttpMethods.IsGet(method):
                    await ListAsync(context, Query(context, "path"));
                    break;

                case "/dirs" when HttpMethods.IsGet(method):
                    await DirectoriesAsync(context, Query(context, "path"));
                    break;

                case "/info" when HttpMethods.IsGet(method):
                    await InfoAsync(context, Query(context, "path"));
                    break;

                case "/file" when HttpMethods.IsGet(method):
                    await DownloadAsync(context, Query(context, "path"));
                    break;

                case "/file" when HttpMethods.IsPut(method):
                    await UploadAsync(context, Query(context, "path"), address);
                    break;

                case "/file" when HttpMethods.IsDelete(method):
                    Delete(Query(context, "path"), address);
                    context.Response.StatusCode = StatusCodes.Status204NoContent;
                    break;

                case "/rename" when HttpMethods.IsPost(method):
                    Rename(Query(context, "from"), Query(context, "to"), address);
                    context.Response.StatusCode = StatusCodes.Status204NoContent;
                    break;

                default:
                    await ReplyAsync(context, StatusCodes.Status404NotFound, $"Действия «{method} {action}» в приёме нет.");
                    break;
            }
        }
        catch (DirectRequestException exception)
        {
            _logger.LogWarning("Приём напрямую: {Method} {Action} от {Address} отклонён: {Reason}", method, action, address, exception.Message);
            await ReplyAsync(context, exception.StatusCode, exception.Message);
        }
    }

    /// <summary>
    /// A missing parameter yields an empty string rather than null.
    /// </summary>
    private static string Query(HttpContext context, string name)
    {
        return context.Request.Query[name].ToString();
    }

    /// <summary>
    /// Accepts only the reports folder; if it does not exist on disk the reply is an empty list,
    /// not an error. Only files are listed, each with a path built from the folder as the client
    /// gave it.
    /// </summary>
    private async Task ListAsync(HttpContext context, string path)
    {
        var folder = FolderOnDisk(path);
        var files = Directory.Exists(folder)
            ? new DirectoryInfo(folder).EnumerateFiles().Select(file => Describe(path, file)).ToList()
            : [];
        await ReplyJsonAsync(context, files);
    }

    /// <summary>
    /// The root lists just the reports folder and the reports folder lists nothing; any other
    /// folder is refused with 404.
    /// </summary>
    private async Task DirectoriesAsync(HttpContext context, string path)
    {
        var folder = RemotePath.Normalize(path);
        IReadOnlyList<string> directories = folder == "/" ? [ReportsFolder] : [];
        if (folder != "/" && folder != ReportsFolder)
        {
            throw new DirectRequestException(StatusCodes.Status404NotFound, $"Папки «{folder}» во «входящих» нет.");
        }
        await ReplyJsonAsync(context, directories);
    }

    /// <summary>
    /// A missing file is answered here directly rather than by throwing, so it is not logged as a
    /// rejected request.
    /// </summary>
    private async Task InfoAsync(HttpContext context, string path)
    {
        var (folder, file) = FileOnDisk(path);
        var information = new FileInfo(file);
        if (!information.Exists)
        {
            await ReplyAsync(context, StatusCodes.Status404NotFound, $"Файла «{path}» нет.");
            return;
        }
        await ReplyJsonAsync(context, Describe(folder, information));
    }

    private async Task DownloadAsync(HttpContext context, string path)
    {
        var file = FileOnDisk(path).File;
        if (!File.Exists(file))
        {
            await ReplyAsync(context, StatusCodes.Status404NotFound, $"Файла «{path}» нет.");
            return;
        }
        context.Response.ContentType = "application/octet-stream";
        await context.Response.SendFileAsync(file, context.RequestAborted);
    }

    /// <summary>
    /// Validates name and suffix, then size, then folder capacity, and reads the whole body into
    /// memory before touching the disk. The requested name is not created or replaced until every
    /// byte has been written under a unique .part- name.
    /// </summary>
    private async Task UploadAsync(HttpContext context, string path, IPAddress address)
    {
        var file = FileOnDisk(path).File;
        EnsureClientWritable(path);

        var sizeFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The server limit can only be changed before the body is read; when it is read-only, the
        // loop below still caps the size.
        if (sizeFeature is { IsReadOnly: false })
        {
            sizeFeature.MaxRequestBodySize = MaxFileBytes;
        }
        // Catches a declared oversize body early; a request without Content-Length is caught by
        // the loop instead.
        if (context.Request.ContentLength is { } declared && declared > MaxFileBytes)
        {
            throw new DirectRequestException(StatusCodes.Status413PayloadTooLarge, $"Файл больше {MaxFileBytes / MiB} МБ — это не отчёт.");
        }

        // Counts every file in the folder, including .part- files left by failed uploads; with
        // 5,000 files present a new name gets 507 but overwriting an existing one proceeds.
        if (!File.Exists(file) && Directory.GetFiles(Path.GetDirectoryName(file)!).Length >= MaxFiles)
        {
            throw new DirectRequestException(StatusCodes.Status507InsufficientStorage, $"Во «входящих» центра уже {MaxFiles} файлов — центр не успевает их разбирать. Проверьте центр.");
        }

        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await context.Request.Body.ReadAsync(chunk, context.RequestAborted)) > 0)
        {
            // Checked before writing, so the buffer never holds more than MaxFileBytes.
            if (buffer.Length + read > MaxFileBytes)
            {
                throw new DirectRequestException(StatusCodes.Status413PayloadTooLarge, $"Файл больше {MaxFileBytes / MiB} МБ — это не отчёт.");
            }
            buffer.Write(chunk, 0, read);
        }

        var temporary = file + ".part-" + Guid.NewGuid().ToString("N");
        await File.WriteAllBytesAsync(temporary, buffer.ToArray(), context.RequestAborted);
        File.Move(temporary, file, true);
        _logger.LogDebug("Приём напрямую: {Address} положил «{Path}», {Size} байт", address, path, buffer.Length);
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        // Wakes the collector only after the file is in place under its final name.
        WakeCollectorFor(path);
    }

    /// <summary>
    /// Deleting a file that does not exist is not an error; HandleAsync still answers 204.
    /// </summary>
    private void Delete(string path, IPAddress address)
    {
        var file = FileOnDisk(path).File;
        EnsureClientWritable(path);
        if (File.Exists(file))
        {
            File.Delete(file);
            _logger.LogDebug("Приём напрямую: {Address} удалил «{Path}»", address, path);
        }
    }

    /// <summary>
    /// Both names must pass the same name and suffix checks as an upload, and an existing target is
    /// overwritten. The collector is woken by the target name, so renaming any file to
    /// x.report.json wakes it.
    /// </summary>
    private void Rename(string from, string to, IPAddress address)
    {
        var source = FileOnDisk(from).File;
        var target = FileOnDisk(to).File;
        EnsureClientWritable(from);
        EnsureClientWritable(to);
        if (!File.Exists(source))
        {
            throw new DirectRequestException(StatusCodes.Status404NotFound, $"Файла «{from}» нет — переименовывать нечего.");
        }
        File.Move(source, target, true);
        _logger.LogDebug("Приём напрямую: {Address} переименовал «{From}» в «{To}»", address, from, to);
        WakeCollectorFor(to);
    }

    /// <summary>
    /// Only these two suffixes, compared without regard to case, wake the collector.
    /// </summary>
    private void WakeCollectorFor(string path)
    {
        if (path.EndsWith(".report.json", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".request.json", StringComparison.OrdinalIgnoreCase))
        {
            _trigger.Wake();
        }
    }

    /// <summary>
    /// Comparison ignores case, and the refusal names only the file, not its folder.
    /// </summary>
    private static void EnsureClientWritable(string path)
    {
        if (!HubDirectProtocol.ClientWritableSuffixes.Any(suffix => path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)))
        {
            throw new DirectRequestException(StatusCodes.Status403Forbidden, $"Файл «{RemotePath.GetFileName(path)}» программа менять не может: паспорта, допуски и стоп-лист пишет только центр.");
        }
    }

    private string FolderOnDisk(string path)
    {
        if (RemotePath.Normalize(path) != ReportsFolder)
        {
            throw new DirectRequestException(StatusCodes.Status404NotFound, $"Папки «{path}» во «входящих» нет — есть только «{ReportsFolder}».");
        }
        return Path.Combine(RootDirectory, "reports");
    }

    /// <summary>
    /// Validates the file name before the folder, so a bad name gets 400 even under a wrong folder.
    /// The explicit backslash and colon checks keep the accepted names the same on Windows and
    /// Unix, since Path.GetInvalidFileNameChars on Unix lists only / and the null character.
    /// </summary>
    private (string Folder, string File) FileOnDisk(string path)
    {
        var normalized = RemotePath.Normalize(path);
        var name = RemotePath.GetFileName(normalized);
        var parent = RemotePath.GetParent(normalized);

        bool invalid = name.Length == 0
            || name.Length > 200
            || name == "."
            || name == ".."
            || name.IndexOfAny(['/', '\\', ':', '\0']) >= 0
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;
        if (invalid)
        {
            throw new DirectRequestException(StatusCodes.Status400BadRequest, $"Имя файла «{name}» недопустимо.");
        }

        var folder = FolderOnDisk(parent);
        // Runs on reads too, so Info and Download recreate the reports folder if it was removed.
        Directory.CreateDirectory(folder);
        // The folder returned is ReportsFolder, not the disk folder, so callers describe files by
        // their remote path.
        return (ReportsFolder, Path.Combine(folder, name));
    }

    /// <summary>
    /// The timestamp is the file's last write time in UTC, given offset zero.
    /// </summary>
    private static HubDirectFile Describe(string folder, FileInfo file)
    {
        return new HubDirectFile(file.Name, RemotePath.Combine(RemotePath.Normalize(folder), file.Name), file.Length, new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero));
    }

    /// <summary>
    /// Leaves the status as already set, so JSON replies go out with the default 200.
    /// </summary>
    private static Task ReplyJsonAsync<T>(HttpContext context, T value)
    {
        context.Response.ContentType = "application/json; charset=utf-8";
        return context.Response.WriteAsync(BackupJson.Serialize(value), Encoding.UTF8, context.RequestAborted);
    }

    private static Task ReplyAsync(HttpContext context, int status, string text)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        return context.Response.WriteAsync(text, Encoding.UTF8, context.RequestAborted);
    }

    private sealed class DirectRequestException : Exception
    {
        public DirectRequestException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}

/// <summary>Будит сборщик: отчёт или запрос клиента только что загрузился.</summary>
public sealed class CollectTrigger
{
    /// <summary>
    /// Initial count 0, maximum 1: any number of Wake calls before the next wait collapse into one
    /// wake-up.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Wake()
    {
        // Releasing a semaphore already at its maximum throws SemaphoreFullException; catching it
        // lets extra wakes simply be dropped.
        try { _signal.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Returns true when woken and false when the interval passes first; cancellation throws
    /// instead.
    /// </summary>
    public Task<bool> WaitAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        return _signal.WaitAsync(interval, cancellationToken);
    }
}
