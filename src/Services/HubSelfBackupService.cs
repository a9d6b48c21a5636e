/*
 * Builds an archive of the hub itself and uploads it to the configured storage, keeping a JSON
 * history of copies in a local state file. RunAsync lets only one run proceed at a time. Each run
 * reads the settings and the history, plans a full or incremental copy, and collects a database
 * snapshot with the config, certificate and optional secret files. It then writes the archive,
 * plain or encrypted, uploads it under a temporary name and renames it, records the copy and
 * prunes old chains. IsDueAsync checks the schedule against the same history without taking the
 * lock. Working directories named "self-" under the hub's temporary directory are removed after a
 * successful run and swept again at the start of the next one.
 */
using System.Globalization;
using System.IO;
using System.Text;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Web;
using BackupManager.Infrastructure.Archive;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// Создаёт копию самого центра и выкладывает её на то же настроенное место, что и копии агентов.
/// </summary>
/// <remarks>
/// Состав — снимок SQLite-базы центра, настройки, сертификаты и, по выбору, секреты.
/// </remarks>
public sealed class HubSelfBackupService
{
    /// <summary>
    /// Суффикс имени, под которым копия лежит во время загрузки, до переименования в итоговое.
    /// </summary>
    private const string UploadingSuffix = ".uploading";

    private readonly HubPaths _paths;
    private readonly HubDatabase _database;
    private readonly HubSettingsRepository _settings;
    private readonly IStorageProviderFactory _storageFactory;
    private readonly IArchiveWriter _archives;
    private readonly ISecretStore _secrets;
    private readonly HubNotifier _notifier;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HubSelfBackupService> _logger;
    /// <summary>
    /// One slot, taken by RunAsync with a zero timeout, so a second concurrent run fails at once
    /// instead of queuing; GetStateAsync and IsDueAsync never take it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Used only to list the secret ids that go into the portable secrets export of a
    /// password-protected copy.
    /// </summary>
    private readonly HubJobRepository _jobs;

    public HubSelfBackupService(
        HubPaths paths,
        HubDatabase database,
        HubSettingsRepository settings,
        IStorageProviderFactory storageFactory,
        IArchiveWriter archives,
        ISecretStore secrets,
        HubNotifier notifier,
        TimeProvider timeProvider,
        ILogger<HubSelfBackupService> logger,
        HubJobRepository? jobs = null)
    {
        _paths = paths;
        // Without an injected job repository, one is built over the same database and time
        // provider.
        _jobs = jobs ?? new HubJobRepository(database, timeProvider);
        _database = database;
        _settings = settings;
        _storageFactory = storageFactory;
        _archives = archives;
        _secrets = secrets;
        _notifier = notifier;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Копия с паролем собирается через <see cref="EncryptedZipArchiveWriter"/>, остальное — обычным записывателем
    /// ZIP. Пароль берётся из секрета <c>hub.selfbackup.password</c>, который задают в настройках центра.
    /// </summary>
    private async Task<IArchiveWriter> ResolveWriterAsync(HubSelfBackupSettings settings, CancellationToken cancellationToken)
    {
        // Without password protection the injected writer is used as is.
        if (!settings.PasswordProtected)
        {
            return _archives;
        }

        var secret = await _secrets.GetAsync(HubSelfBackupSettings.PasswordSecretId, cancellationToken);
        // An empty or whitespace-only secret fails the run with a configuration error rather than
        // falling back to the unencrypted writer.
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new ConfigurationException(
                "Копия центра защищена паролем, но сам пароль не сохранён. Задайте его в настройках центра, в разделе «Копия центра».",
                "Секрет «hub.selfbackup.password» пуст.",
                null);
        }
        return new EncryptedZipArchiveWriter(secret, _logger, 1024 * 1024);
    }

    /// <summary>
    /// История копий лежит в своём файле и обновляется через временный файл с переименованием.
    /// </summary>
    private string StateFilePath => Path.Combine(_paths.DataDirectory, "state", "self-backup.json");

    /// <summary>
    /// Returns the history as stored on disk; a missing or unreadable file yields an empty state.
    /// </summary>
    public async Task<HubSelfBackupState> GetStateAsync(CancellationToken cancellationToken) =>
        await ReadStateAsync(cancellationToken);

    /// <summary>
    /// Делает копию и при необходимости удаляет старые цепочки. При сбое причина записывается в историю,
    /// а исключение пробрасывается дальше.
    /// </summary>
    public async Task<HubSelfBackupRecord> RunAsync(bool forceFull, CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so the release in the finally runs only once the slot has
        // been acquired.
        if (!await _lock.WaitAsync(TimeSpan.Zero, cancellationToken))
        {
            throw new InvalidOperationException("Копия центра уже создаётся, дождитесь окончания.");
        }

        // The start time becomes the record's CreatedAtUtc, which later incrementals use as their
        // change baseline. Files edited while this copy is written therefore go into the next one.
        var startedAt = _timeProvider.GetUtcNow();
        try
        {
            // Clears working directories from earlier runs that failed, since failed runs do not
            // delete their own.
            RemoveLeftovers(_paths.TemporaryDirectory);
            var temporary = Path.Combine(_paths.TemporaryDirectory, "self-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);

            HubSelfBackupRecord record;
            try
            {
                var settings = await _settings.GetAsync(cancellationToken);
                var schedule = settings.SelfBackup;
                var state = await ReadStateAsync(cancellationToken);
                var plan = Plan(state, schedule, forceFull);

                // The provider is disposed by the await using below, after both the upload and the
                // cleanup.
                var provider = await _storageFactory.CreateAsync(settings.Storage.ToTarget(), cancellationToken);
                await using (provider.ConfigureAwait(false))
                {
                    var writer = await ResolveWriterAsync(schedule, cancellationToken);
                    // CollectAsync builds the whole file list first, writing the snapshot and the
                    // exported secrets into the working directory. Stream then hands the list to
                    // the writer, which puts the archive in that same directory.
                    var result = await writer.WriteAsync(
                        Stream(await CollectAsync(temporary, plan, schedule, cancellationToken)), temporary, cancellationToken);

                    await UploadAsync(provider, result.ArchivePath, schedule.RemoteFolderName, plan.FileName, result, cancellationToken);

                    // record is assigned inside the with expression and returned at the end.
                    // LastSuccessUtc is the finish time, while the record keeps the start time.
                    state = state with
                    {
                        Items = state.Items.Append(record = new HubSelfBackupRecord(
                            plan.BackupId, plan.Type, plan.ChainId, plan.ChainIndex, result.MachineName,
                            plan.FileName, result.OriginalSizeBytes, result.ArchiveSizeBytes,
                            result.ChecksumSha256, startedAt) { FileCount = result.Metadata.FileCount }).ToList(),
                        LastAttemptUtc = startedAt,
                        LastSuccessUtc = _timeProvider.GetUtcNow(),
                        LastError = null
                    };
                    // The history is saved before cleanup, so the new copy stays recorded even if
                    // cleanup is cancelled or fails.
                    await WriteStateAsync(state, cancellationToken);

                    state = await CleanUpAsync(provider, schedule.RemoteFolderName, state, schedule, cancellationToken);
                    // Second save stores the history with pruned chains removed.
                    await WriteStateAsync(state, cancellationToken);
                }
                // Reached only on success; a failed run leaves its directory for RemoveLeftovers.
                Remove(temporary);
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips the error record and the notification, so LastError and
                // LastAttemptUtc keep their earlier values.
                throw;
            }
            catch (Exception exception)
            {
                // Причина записывается до проброса исключения, чтобы она была видна в истории копий центра.
                await WriteStateAsync((await ReadStateAsync(CancellationToken.None)) with
                {
                    LastAttemptUtc = startedAt,
                    LastError = exception.Message
                }, CancellationToken.None);
                // With «Сообщать о неудаче» on, the failure and its reason go to the administrators.
                var current = await _settings.GetAsync(CancellationToken.None);
                // Settings are read again because the failure may have happened before they were
                // loaded inside the try.
                if (current.SelfBackup.NotifyOnFailure)
                {
                    await _notifier.AnnounceAsync($"❌ Копию центра сделать не удалось: {HubFormat.Explain(exception)}", current, CancellationToken.None);
                }
                throw;
            }

            // Reached only after success; the caller's token is passed here, so a cancellation now
            // surfaces after the copy is already recorded.
            await _notifier.NotifyBackupsAsync([], cancellationToken);
            return record;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Пора ли делать копию: время последней успешной копии сравнивается с последним назначенным срабатыванием
    /// расписания. Блокировка не берётся, потому что проверка ничего не пишет.
    /// </summary>
    public async Task<bool> IsDueAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);
        var schedule = settings.SelfBackup;
        // A disabled schedule or unconfigured storage is never due, whatever the history says.
        if (!schedule.Enabled || !settings.Storage.IsConfigured)
        {
            return false;
        }

        var state = await ReadStateAsync(cancellationToken);
        var now = _timeProvider.GetLocalNow();
        // Example: schedule Monday 02:00, now Wednesday 10:00, so lastDue is this Monday 02:00. A
        // success on Monday 02:05 means not due, and a success on the previous Sunday means due.
        var lastDue = LastDue(now, schedule);
        // With no recorded success the check falls through, so a first run is due at once unless a
        // recent failure blocks it.
        if (state.LastSuccessUtc is { } success && success.ToLocalTime() >= lastDue)
        {
            return false;
        }

        // После неудачи повтор через час, а не каждую минуту: недоступное хранилище не должно вызывать
        // бесконечные попытки.
        if (state.LastError != null
            && state.LastAttemptUtc is { } attempt
            && _timeProvider.GetUtcNow() - attempt < TimeSpan.FromHours(1))
        {
            return false;
        }

        // Due when nothing succeeded since the last scheduled time and either the last attempt
        // succeeded or its failure is at least an hour old.
        return true;
    }

    /// <summary>Последнее по расписанию срабатывание, не позже текущего момента.</summary>
    private static DateTimeOffset LastDue(DateTimeOffset now, HubSelfBackupSettings schedule)
    {
        // Example: now Wednesday 10:00, schedule Monday 02:00, so back = (3 - 1 + 7) % 7 = 2. The
        // candidate is Monday 02:00, which is not after now and is returned.
        var due = now.Date.Add(schedule.TimeOfDay);
        var back = ((int)now.DayOfWeek - (int)schedule.Day + 7) % 7;
        var candidate = new DateTimeOffset(due.AddDays(-back), now.Offset);
        // Example: schedule Wednesday 12:00 and now Wednesday 10:00 give back = 0, but the
        // candidate lies in the future, so the previous Wednesday 12:00 is used.
        return candidate > now ? candidate.AddDays(-7) : candidate;
    }

    /// <summary>
    /// Полная копия открывает новую цепочку; иначе к последней цепочке добавляется инкрементальная копия.
    /// </summary>
    private static BackupPlan Plan(HubSelfBackupState state, HubSelfBackupSettings settings, bool forceFull)
    {
        // For a full copy this id also becomes the chain id.
        var backupId = Guid.NewGuid();
        // The file name carries the short id of its full chain, so the chain is readable straight off the
        // storage listing
        var when = DateTime.Now.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture);

        // Takes the copies of the chain that the last history entry belongs to, in chain order; an
        // empty history gives an empty list.
        var ordered = state.Items
            .Where(i => i.ChainId == state.Items.LastOrDefault()?.ChainId)
            .OrderBy(i => i.ChainIndex)
            .ToList();
        var full = ordered.FirstOrDefault(i => i.Type == BackupType.Full);

        // A chain holds a full copy plus IncrementalCount incrementals. With a count of 3, a chain
        // of full plus three incrementals has 4 > 3 entries and starts a new full copy, and a
        // count of 0 makes every copy full.
        if (forceFull || full is null || ordered.Count > settings.IncrementalCount)
        {
            var fileName = $"hub_{when}_{Short(backupId)}_full.zip";
            // Index 0, no base and no change baseline, so every file is collected.
            return new BackupPlan(backupId, BackupType.Full, backupId, 0, null, null, fileName);
        }

        // Example: full at index 0 plus incrementals 1 and 2 gives a count of 3, so the new copy
        // is inc3.
        var chainIndex = ordered.Count;
        // Files are taken only if they changed after the newest copy in this chain was started, so a
        // change made while that copy was written or uploaded is taken by the next one.
        var since = ordered[^1].CreatedAtUtc;
        var name = $"hub_{when}_{Short(full.ChainId)}_inc{chainIndex}.zip";
        return new BackupPlan(backupId, BackupType.Incremental, full.ChainId, chainIndex, full.FileName, since, name);
    }

    /// <summary>
    /// База снимается согласованным снимком, а не копируется поверх рабочей; снимок попадает в архив первым.
    /// </summary>
    private async Task<List<ScannedFile>> CollectAsync(
        string temporary, BackupPlan plan, HubSelfBackupSettings settings, CancellationToken cancellationToken)
    {
        var files = new List<ScannedFile>();

        var snapshot = Path.Combine(temporary, "hub.db");
        // The snapshot is taken for incremental copies too, so every copy carries the whole
        // database.
        await SnapshotDatabaseAsync(snapshot, cancellationToken);
        files.Add(Describe(snapshot, "hub/hub.db"));

        // A null baseline (full copy) takes every file; otherwise only files written strictly
        // after it.
        Add(files, _paths.ConfigDirectory, "hub/config", plan.ChangesSinceUtc);
        Add(files, _paths.CertificatesDirectory, "hub/certs", plan.ChangesSinceUtc);
        if (settings.IncludeSecrets)
        {
            Add(files, _paths.SecretsDirectory, "hub/secrets", plan.ChangesSinceUtc);
        }

        // В защищённую паролем копию секреты дополнительно выгружаются в переносимом виде.
        if (settings.PasswordProtected)
        {
            // The portable export is written whole into the working directory and is not filtered
            // by the change baseline.
            var portable = Path.Combine(temporary, "restore-secrets.json");
            var hubSettings = await _settings.GetAsync(cancellationToken);
            // Secret ids referenced by jobs are passed to the export alongside the store and the
            // settings.
            var known = await _jobs.GetSecretIdsAsync(cancellationToken);
            await File.WriteAllTextAsync(
                portable, await RestoredSecrets.ExportAsync(_secrets, hubSettings, cancellationToken, known), cancellationToken);
            files.Add(Describe(portable, "hub/restore-secrets.json"));
        }

        return files;
    }

    /// <summary>
    /// Согласованный снимок базы через резервное копирование SQLite в новый файл.
    /// </summary>
    private async Task SnapshotDatabaseAsync(string destination, CancellationToken cancellationToken)
    {
        await _database.InitializeAsync(cancellationToken);
        // Pooling is off so that closing these connections really releases the files, leaving the
        // snapshot free to be archived and later deleted.
        await using var source = new SqliteConnection("Data Source=" + _database.DatabasePath + ";Pooling=False");
        await using var target = new SqliteConnection("Data Source=" + destination + ";Pooling=False");
        await source.OpenAsync(cancellationToken);
        await target.OpenAsync(cancellationToken);
        // SQLite's online backup copies the live database page by page into the new file, giving a
        // consistent copy while the hub keeps running.
        source.BackupDatabase(target);
    }

    private static void Add(List<ScannedFile> files, string directory, string archiveRoot, DateTimeOffset? changesSince)
    {
        // A missing directory adds nothing.
        if (!Directory.Exists(directory))
        {
            return;
        }

        foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            var info = new FileInfo(path);
            // Example: with a baseline of 10:00 UTC, a file last written at exactly 10:00 is
            // skipped, while one written at 10:00:01 is taken.
            if (changesSince is { } since && info.LastWriteTimeUtc <= since.UtcDateTime)
            {
                continue;
            }
            // Backslashes become forward slashes, so config\sub\a.json is stored as
            // hub/config/sub/a.json.
            var relative = Path.GetRelativePath(directory, path).Replace('\\', '/');
            files.Add(new ScannedFile
            {
                FullPath = path,
                ArchivePath = archiveRoot + "/" + relative,
                SizeBytes = info.Length,
                LastWriteTimeUtc = info.LastWriteTimeUtc
            });
        }
    }

    /// <summary>
    /// Size and time are read from disk when called, so the file must already be fully written.
    /// </summary>
    private static ScannedFile Describe(string path, string archivePath)
    {
        var info = new FileInfo(path);
        return new ScannedFile
        {
            FullPath = path,
            ArchivePath = archivePath,
            SizeBytes = info.Length,
            LastWriteTimeUtc = info.LastWriteTimeUtc
        };
    }

    /// <summary>
    /// Wraps the ready list as an async sequence for the writer; the awaited completed task only
    /// satisfies the async iterator form.
    /// </summary>
    private static async IAsyncEnumerable<ScannedFile> Stream(IEnumerable<ScannedFile> files)
    {
        foreach (var file in files)
        {
            yield return file;
        }
        await Task.CompletedTask;
    }

    private async Task UploadAsync(
        IStorageProvider provider,
        string archivePath,
        string remoteFolder,
        string fileName,
        ArchiveCreationResult result,
        CancellationToken cancellationToken)
    {
        var finalPath = RemotePath.Combine(remoteFolder, fileName);
        // Загрузка идёт под временным именем; размер проверяется перед переименованием в итоговое.
        var temporaryPath = finalPath + UploadingSuffix;

        await using (var stream = File.OpenRead(archivePath))
        {
            // The expected size is given to the provider along with the stream.
            await provider.UploadAsync(stream, temporaryPath, result.ArchiveSizeBytes, cancellationToken: cancellationToken);
        }
        var uploaded = await provider.GetFileInfoAsync(temporaryPath, cancellationToken);
        // A missing file or a size mismatch deletes the partial upload and fails the run, and the
        // outer handler then records the error.
        if (uploaded is null || uploaded.SizeBytes != result.ArchiveSizeBytes)
        {
            await provider.DeleteFileAsync(temporaryPath, cancellationToken);
            throw new InvalidOperationException(
                $"Копия центра загружена не полностью: на хранилище {uploaded?.SizeBytes ?? 0} байт " +
                $"вместо {result.ArchiveSizeBytes}. Файл удалён, копия не засчитана.");
        }
        // The final name appears only after the size check has passed.
        await provider.RenameAsync(temporaryPath, finalPath, cancellationToken);

        // Рядом с копией выкладываются её метаданные
        var metaName = fileName + ".meta.json";
        var bytes = Encoding.UTF8.GetBytes(BackupJson.Serialize(result.Metadata));
        using var meta = new MemoryStream(bytes);
        await provider.UploadAsync(meta, RemotePath.Combine(remoteFolder, metaName), bytes.Length, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Удаляет цепочки сверх числа хранимых: сначала их файлы на хранилище, затем записи из истории.
    /// </summary>
    private async Task<HubSelfBackupState> CleanUpAsync(
        IStorageProvider provider,
        string remoteFolder,
        HubSelfBackupState state,
        HubSelfBackupSettings settings,
        CancellationToken cancellationToken)
    {
        // KeepChains of zero or less still keeps one chain, the current one.
        var keep = Math.Max(1, settings.KeepChains);
        // Chains are ordered by their latest position in the history, newest first. Example: A0 A1
        // B0 B1 C0 with keep 2 orders as C, B, A, and only A is deleted.
        var chains = state.Items
            .Select((item, position) => new { item, position })
            .GroupBy(x => x.item.ChainId)
            .OrderByDescending(g => g.Max(x => x.position))
            .Select(g => g.Select(x => x.item).ToList())
            .ToList();
        if (chains.Count <= keep)
        {
            return state;
        }

        var doomed = chains.Skip(keep).ToList();
        foreach (var chain in doomed)
        {
            foreach (var item in chain)
            {
                try
                {
                    // Each archive is deleted together with its metadata file. A failed deletion
                    // is logged and skipped, and the entry still leaves the history below.
                    await provider.DeleteFileAsync(RemotePath.Combine(remoteFolder, item.FileName), cancellationToken);
                    await provider.DeleteFileAsync(RemotePath.Combine(remoteFolder, item.FileName + ".meta.json"), cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning(exception, "Старая копия центра {File} не удалена", item.FileName);
                }
            }
            _logger.LogInformation(
                "Удалена старая цепочка копий центра от {Date}, копий в ней: {Count}", chain.Min(i => i.CreatedAtUtc), chain.Count);
        }
        // Entries are dropped by exact file name, not by chain id.
        var removed = doomed.SelectMany(c => c).Select(i => i.FileName).ToHashSet(StringComparer.Ordinal);
        return state with { Items = state.Items.Where(i => !removed.Contains(i.FileName)).ToList() };
    }

    private async Task<HubSelfBackupState> ReadStateAsync(CancellationToken cancellationToken)
    {
        var path = StateFilePath;
        if (!File.Exists(path))
        {
            return new HubSelfBackupState();
        }
        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            // A file that deserializes to null also yields an empty history.
            return BackupJson.Deserialize<HubSelfBackupState>(json) ?? new HubSelfBackupState();
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException)
        {
            // Неразбираемый файл истории не мешает работе: история начинается заново
            _logger.LogWarning(exception, "История копий центра {Path} не прочитана", path);
            return new HubSelfBackupState();
        }
    }

    private async Task WriteStateAsync(HubSelfBackupState state, CancellationToken cancellationToken)
    {
        var path = StateFilePath;
        // Creates the state directory on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, BackupJson.Serialize(state), cancellationToken);
        // The complete temporary file replaces the history in one move, so an interrupted write
        // never leaves a truncated history behind.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// The first eight hex digits of the id in N format; a null id uses Guid.Empty.
    /// </summary>
    private static string Short(Guid? id) => (id ?? Guid.Empty).ToString("N")[..8];

    private void RemoveLeftovers(string temp)
    {
        if (!Directory.Exists(temp))
        {
            return;
        }
        foreach (var directory in Directory.EnumerateDirectories(temp, "self-*"))
        {
            Remove(directory);
            // Remove swallows IO errors, so existence is checked afterwards to log what was left.
            if (Directory.Exists(directory))
            {
                _logger.LogWarning("Временный каталог прошлой копии центра не удалён: {Path}", directory);
            }
        }
    }

    /// <summary>
    /// Only IOException is swallowed; other failures such as access denial propagate to the caller.
    /// </summary>
    private static void Remove(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (IOException)
        {
            // Пробовать снова на следующем запуске
        }
    }

    /// <summary>
    /// A null ChangesSinceUtc means collect everything; a full copy has a null base archive name
    /// and its own id as chain id.
    /// </summary>
    private sealed record BackupPlan(
        Guid BackupId,
        BackupType Type,
        Guid? ChainId,
        int ChainIndex,
        string? BaseArchiveFileName,
        DateTimeOffset? ChangesSinceUtc,
        string FileName);
}
