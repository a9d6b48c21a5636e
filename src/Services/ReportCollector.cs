using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Core.Naming;
using BackupManager.Hub.Security;
using BackupManager.Core.Storage;
using Microsoft.Extensions.Logging;


namespace BackupManager.Hub.Services;

/// <remarks>
/// <para>Подпись отчёта сверяется с ключом машины из привязки клиента. Если клиент к машине ещё не
/// привязан, центр ищет среди паспортов машины с тем же именем тот, с которым подпись сходится, и
/// привязывает клиента к нему.</para>
/// </remarks>
public sealed class ReportCollector
{
    /// <summary>
    /// Размер отчёта — килобайты; всё заметно крупнее — чужое или испорченное.
    /// </summary>
    private const long MaxReportBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Что выложено в каждую папку каждого хранилища, — в памяти, чтобы не переписывать файл списка
    /// при каждом опросе без нужды. Ключ — <c>хранилище|папка</c>.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _publishedBlockList = new(StringComparer.Ordinal);

    /// <summary>
    /// Одна разборка сразу: ручной опрос и фоновый по таймеру иначе могли бы прочитать один
    /// файл дважды, признать его новым дважды и прислать одно предупреждение на два.
    /// </summary>
    private readonly SemaphoreSlim _collectLock = new(1, 1);

    private readonly IStorageProviderFactory _storageFactory;
    private readonly HubSettingsRepository _settings;
    private readonly HubRepository _repository;
    private readonly HubNotifier _notifier;
    private readonly HubCertificateAuthority _authority;
    private readonly HubLicenseService _license;
    private readonly LicenseGrantPublisher _grants;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ReportCollector> _logger;
    private readonly DirectInbox? _inbox;
    private readonly ManagedJobsPublisher? _jobs;

    public ReportCollector(
        IStorageProviderFactory storageFactory,
        HubSettingsRepository settings,
        HubRepository repository,
        HubNotifier notifier,
        HubCertificateAuthority authority,
        HubLicenseService license,
        LicenseGrantPublisher grants,
        TimeProvider timeProvider,
        ILogger<ReportCollector> logger,
        DirectInbox? inbox = null,
        ManagedJobsPublisher? jobs = null,
        HubFeatures? features = null)
    {
        _inbox = inbox;
        // If features is missing, an injected jobs publisher is kept. It is dropped only when
        // features is given and managed jobs are turned off.
        _jobs = features is not null && !features.ManagedJobs ? null : jobs;
        _storageFactory = storageFactory;
        _settings = settings;
        _repository = repository;
        _notifier = notifier;
        _authority = authority;
        _license = license;
        _grants = grants;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Забор отчётов со всех хранилищ; возвращает число принятых.</summary>
    public async Task<int> CollectAsync(CancellationToken cancellationToken)
    {
        var result = await CollectDetailedAsync(cancellationToken);
        return result.Accepted;
    }

    /// <summary>
    /// Забор с причиной отказа на случай пустого результата — лицензия не в порядке и «отчётов нет»
    /// различаются в ответе и в тексте кнопки.
    /// </summary>
    /// <param name="cancellationToken">Отмена круга забора.</param>
    /// <returns>Число полученных и отвергнутых отчётов.</returns>
    public async Task<CollectResult> CollectDetailedAsync(CancellationToken cancellationToken)
    {
        // The wait can be cancelled before the lock is taken. Release runs only after a successful
        // wait, so the count never exceeds one.
        await _collectLock.WaitAsync(cancellationToken);
        try
        {
            return await CollectLockedAsync(cancellationToken);
        }
        finally
        {
            _collectLock.Release();
        }
    }

    /// <summary>Один круг забора — всегда под <see cref="_collectLock"/>.</summary>
    private async Task<CollectResult> CollectLockedAsync(CancellationToken cancellationToken)
    {
        // Settings and license are read once per round, and every storage in the round uses the
        // same snapshot.
        var settings = await _settings.GetAsync(cancellationToken);
        var storages = Storages(settings);
        if (storages.Count == 0)
        {
            _logger.LogDebug("Хранилище отчётов не настроено, забирать нечего");
            return new CollectResult(0, 0, "хранилище отчётов не настроено — задайте его в «Настройках»");
        }

        var license = await _license.GetStatusAsync(cancellationToken);
        if (!license.CanCollect)
        {
            _logger.LogWarning("Отчёты не забираются: {Headline}", license.Headline);
            return new CollectResult(0, 0, "лицензия центра: " + license.Headline);
        }

        ClientBlockList? blockList = null;
        try
        {
            // A null list means no folder gets blocked.json this round, even if its file is
            // missing.
            blockList = await _repository.GetBlockListAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Список отключённых клиентов не собран, в этот опрос он не выкладывается");
        }

        // Круг выдачи допусков за этот опрос; его неудача не мешает принимать отчёты.
        GrantRound? grants = null;
        try
        {
            // A null grant round skips grant publishing in every folder, while reports are still
            // accepted.
            grants = await _grants.BeginAsync(license, blockList, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            grants = null;
            _logger.LogError(ex, "Допуски компьютерам в этот опрос не выдаются: не прочитаны места и машины");
        }

        // Круг заданий компьютерам — отдельно от допусков, у каждого компьютера свой файл.
        ManagedJobsRound? jobs = null;
        if (_jobs is not null)
            try
            {
                jobs = await _jobs.BeginAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                jobs = null;
                _logger.LogError(ex, "Задания компьютеров из центра в этот опрос не выкладываются: не прочитаны машины и задания");
            }

        // Каждое хранилище разбирается само: недоступное не мешает забрать то, что лежит на соседних.
        // Счёт принятых и отложенных складывается по всем хранилищам.
        int collected = 0, rejected = 0, foldersFound = 0;
        var failedFolders = new List<string>();
        var emptyStorages = new List<string>();
        // Хранилища, до которых не удалось дотянуться, — их ошибки идут в причины сбоя.
        var unreachable = new List<(HubStorageSettings Storage, Exception Error)>();
        foreach (var storage in storages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = storage.ToTarget();
            IStorageProvider provider;
            try
            {
                provider = await _storageFactory.CreateAsync(target, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Хранилище отчётов «{Storage}» недоступно, остальные разбираются дальше",
                    storage.Title);
                unreachable.Add((storage, ex));
                continue;
            }

            // The provider is disposed when this storage is done, including the early continue for
            // a storage with no folders.
            await using (provider)
                try
                {
                    var folders = await FindReportFoldersAsync(
                        provider, target.RemoteRootPath, storage.SearchDepth, cancellationToken);

                    if (folders.Count == 0)
                    {
                        _logger.LogDebug("На хранилище «{Storage}» папок отчётов внутри «{Root}» ещё нет" +
                                " (искали на {Depth} уровней вглубь)",
                            storage.Title, target.RemoteRootPath, storage.SearchDepth);
                        emptyStorages.Add($"{Where(storages, storage)}папок «reports» " +
                                $"внутри «{target.RemoteRootPath}» нет (искали на {storage.SearchDepth} уровней вглубь)");
                        continue;
                    }

                    foldersFound += folders.Count;
                    foreach (var folder in folders)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Разбор одной папки не должен обрывать остальные; неразобранная папка
                        // будет рассмотрена в следующий опрос.
                        try
                        {
                            var (got, refused) = await CollectFolderAsync(
                                provider, storage.Id, folder, settings, blockList, grants, jobs, cancellationToken);
                            collected += got;
                            rejected += refused;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            _logger.LogError(ex, "Папка отчётов «{Folder}» на «{Storage}» не разобрана," +
                                    " остальные разбираются дальше", folder, storage.Title);
                            // The folder's partial counts are lost, because got and refused are
                            // added only after CollectFolderAsync returns.
                            failedFolders.Add(Where(storages, storage) + folder + ": " + HubErrorText(ex));
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Хранилище отчётов «{Storage}» недоступно, остальные разбираются дальше",
                        storage.Title);
                    unreachable.Add((storage, ex));
                }
        }

        // Каждое хранилище было недоступно — это сбой всего разбора, а не «ноль принятых отчётов».
        if (unreachable.Count == storages.Count)
        {
            if (unreachable.Count == 1)
                ExceptionDispatchInfo.Throw(unreachable[0].Error);

            throw new BackupManagerException(ErrorCategory.Business,
                "Ни одно хранилище отчётов не ответило.",
                string.Join("; ", unreachable.Select(u => u.Storage.Title + ": " + HubErrorText(u.Error))));
        }

        // Недоступные хранилища — в тот же список причин, что упавшие папки.
        failedFolders.AddRange(unreachable.Select(u =>
            "хранилище «" + u.Storage.Title + "» недоступно: " + HubErrorText(u.Error)));

        if (collected > 0)
            _logger.LogInformation("Принято отчётов: {Count}", collected);

        // The no-folders message is returned only when nothing was found and nothing failed. For
        // example, one empty storage plus one unreachable storage returns the failure list with
        // zero collected, not the empty-storage text.
        return foldersFound == 0 && failedFolders.Count == 0
            ? new CollectResult(0, 0, string.Join("; ", emptyStorages))
            : new CollectResult(collected, rejected) { FailedFolders = failedFolders };
    }

    /// <summary>Настроенные хранилища, а при работе вместо службы — и окно приёма, если оно сейчас включено.</summary>
    private IReadOnlyList<HubStorageSettings> Storages(HubSettings settings)
    {
        // The inbox is added only when one is present and the direct port is positive.
        if (_inbox is null || settings.Network.DirectPort <= 0)
            return settings.ReportStorages();

        return [.. settings.ReportStorages(), _inbox.AsStorage()];
    }

    /// <summary>Префикс с именем хранилища, когда их несколько и один сбой надо отличить от другого.</summary>
    private static string Where(IReadOnlyList<HubStorageSettings> storages, HubStorageSettings storage) =>
        storages.Count <= 1 ? string.Empty : storage.Title + ": ";

    /// <summary>Разбор одной найденной папки отчётов.</summary>
    /// <returns>Сколько взято в центр и сколько отложено неразобранными.</returns>
    private async Task<(int Collected, int Rejected)> CollectFolderAsync(
        IStorageProvider provider,
        string storageKey,
        string folder,
        HubSettings settings,
        ClientBlockList? blockList,
        GrantRound? grants,
        ManagedJobsRound? jobs,
        CancellationToken cancellationToken)
    {
        var files = await provider.ListFilesAsync(folder, cancellationToken);
        int collected = 0, rejected = 0;

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Requests and storage usage are handled before the report filter. Any other file,
            // such as a backup, is never downloaded or moved.
            if (file.Name.EndsWith(".request.json", StringComparison.OrdinalIgnoreCase))
            {
                await HandleIdentityRequestAsync(provider, storageKey, folder, file, settings, cancellationToken);
                continue;
            }

            if (file.Name.EndsWith(".storage.json", StringComparison.OrdinalIgnoreCase))
            {
                await HandleStorageUsageAsync(provider, file, cancellationToken);
                continue;
            }

            // Резервные копии лежат в той же папке; забираем только отчёты, остальное не трогаем.
            if (!file.Name.EndsWith(".report.json", StringComparison.OrdinalIgnoreCase))
                continue;

            var (report, downloadFailed) = await TryDownloadAsync<BackupReport>(provider, file, cancellationToken);
            // DownloadFailed means the download itself failed. The file is left where it is, is not
            // counted, and the next round reads it again.
            if (downloadFailed)
                continue;

            // Null here covers an empty file, unparseable JSON, and a file larger than
            // MaxReportBytes. All three are set aside and counted as rejected.
            if (report is null)
            {
                // Неразобранный файл откладывается, иначе он встречался бы в каждом опросе.
                await SetAsideRejectedAsync(provider, storageKey, file, null, null,
                    "файл не разобран: содержимое не похоже на отчёт", settings, cancellationToken);
                rejected++;
                continue;
            }

            var (signature, signatureReason) = await CheckSignatureAsync(report, settings, cancellationToken);
            if (signature == ReportSignatureState.Rejected)
            {
                await SetAsideRejectedAsync(provider, storageKey, file, report.ClientName,
                    report.MachineName, signatureReason, settings, cancellationToken);
                rejected++;
                continue;
            }

            // The report is saved before its file is deleted. If the delete fails, the next round
            // finds the file again, but isNew is then false, so no second notice is sent.
            var isNew = await _repository.SaveReportAsync(report, cancellationToken);

            // Список заданий принятого отчёта — в книгу центра.
            await SaveJobListAsync(report, signature, cancellationToken);

            // В счёт новых идут только те, о которых ещё не знали.
            if (isNew)
            {
                collected++;
                await _notifier.NotifyAboutReportAsync(report, settings, cancellationToken);
            }

            // Принятый отчёт больше не нужен в ящике и не должен прочитаться снова на повторном
            // опросе; ошибка удаления к этому не относится — запись о принятом уже в базе.
            await TryDeleteAsync(provider, file.FullPath, cancellationToken);
        }

        // Допуски выкладываются в эту папку после принятых в ней отчётов.
        if (grants is not null)
            await _grants.PublishAsync(provider, storageKey, folder, files, grants, cancellationToken);

        // Задания компьютеров — после отчётов и допусков.
        if (_jobs is not null && jobs is not null)
        {
            // Job states are read only after the jobs have been published for this folder.
            await _jobs.PublishAsync(provider, storageKey, folder, files, jobs, cancellationToken);
            await _jobs.ReadStatesAsync(provider, storageKey, files, jobs, settings, cancellationToken);
        }

        // Список отключённых клиентов — отдельный файл в той же папке. Если его в папке нет,
        // он записывается заново, даже когда не менялся.
        var hasBlockList = files.Any(f =>
            f.Name.Equals("blocked.json", StringComparison.OrdinalIgnoreCase));

        if (blockList is null)
            return (collected, rejected);

        try
        {
            // hasBlockList comes from the listing taken before this folder was processed. A folder
            // with no blocked.json gets the file written even if the list has not changed.
            await PublishBlockListAsync(provider, storageKey, folder, blockList, !hasBlockList, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Сбой записи списка не рушит опрос: отчёты уже приняты.
            _logger.LogDebug(ex, "Список отключённых клиентов будет выложен при следующем опросе");
        }

        return (collected, rejected);
    }

    /// <summary>
    /// Папки с отчётами под корнем хранилища: папка с именем <c>reports</c> на каждом уровне
    /// вложенности от корня и на глубину <paramref name="depth"/>. Внутрь папки отчётов поиск
    /// не спускается.
    /// </summary>
    private async Task<IReadOnlyList<string>> FindReportFoldersAsync(
        IStorageProvider provider, string root, int depth, CancellationToken cancellationToken)
    {
        var found = new List<string>();

        // Обход вширь: ближние папки отчётов находятся раньше дальних.
        var current = new List<string> { root };
        // Levels run from 0 to depth inclusive, and a negative depth counts as 0. With depth 2,
        // the code checks root/reports, child/reports and grandchild/reports, and lists
        // subdirectories only at levels 0 and 1.
        for (var level = 0; level <= Math.Max(0, depth); level++)
        {
            var next = new List<string>();

            foreach (var directory in current)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var reports = RemotePath.Combine(directory, "reports");

                if (await provider.DirectoryExistsAsync(reports, cancellationToken))
                    found.Add(reports);

                // At the last level, subdirectories are not listed, because their reports folders
                // would lie one level beyond the depth.
                if (level >= depth)
                    continue;

                try
                {
                    foreach (var subdirectory in await provider.ListDirectoriesAsync(directory, cancellationToken))
                    {
                        // Спуск в папку отчётов только тратит обход.
                        var name = RemotePath.GetFileName(subdirectory);
                        if (!name.Equals("reports", StringComparison.OrdinalIgnoreCase))
                            next.Add(subdirectory);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // If a listing fails, only that branch is lost. Folders already found and the
                    // other directories at this level are still searched.
                    _logger.LogWarning(ex,
                        "Папку «{Directory}» просмотреть не удалось, отчёты из неё не забраны", directory);
                }
            }

            current = next;
            if (current.Count == 0)
                break;
        }

        return found;
    }

    /// <summary>Удаление паспорта машины с заданным ключом из всех папок отчётов.</summary>
    /// <returns>Сколько файлов паспорта удалено.</returns>
    public async Task<int> DeletePassportFilesAsync(
        string machineName,
        string publicKey,
        CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);

        // The file name depends on both the machine name and the key, so passports of the same
        // machine under other keys are kept.
        var name = ClientIdentity.FileNameFor(machineName, publicKey, ".identity.json");
        int deleted = 0;

        foreach (var storage in Storages(settings))
        {
            var target = storage.ToTarget();
            // Nothing here catches errors, so the first failing storage or folder ends the whole
            // deletion. Files already deleted stay deleted, and the count is not returned.
            var provider = await _storageFactory.CreateAsync(target, cancellationToken);

            await using (provider)
            {
                var folders = await FindReportFoldersAsync(provider, target.RemoteRootPath, storage.SearchDepth, cancellationToken);
                foreach (var folder in folders)
                {
                    var path = RemotePath.Combine(folder, name);
                    if (await provider.GetFileInfoAsync(path, cancellationToken) is null)
                        continue;

                    await provider.DeleteFileAsync(path, cancellationToken);
                    deleted++;
                }
            }
        }

        return deleted;
    }

    /// <summary>
    /// Выкладывает список отключённых клиентов во все папки отчётов каждого настроенного хранилища.
    /// </summary>
    /// <remarks>
    /// Сбой одного хранилища не мешает остальным; в конце неудачи собираются в одну ошибку.
    /// </remarks>
    public async Task PublishBlockListAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);
        var storages = Storages(settings);
        if (storages.Count == 0)
            return;

        var blockList = await _repository.GetBlockListAsync(cancellationToken);

        var failures = new List<string>();
        foreach (var storage in storages)
        {
            try
            {
                await PublishBlockListToAsync(storage, blockList, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Список отключённых клиентов не выложен на хранилище «{Storage}»",
                    storage.Title);
                failures.Add(storage.Title + ": " + HubErrorText(ex));
            }
        }

        // Every storage is tried before the summary error is thrown.
        if (failures.Count > 0)
            throw new BackupManagerException(
                ErrorCategory.Business,
                "Список отключённых клиентов выложен не на все хранилища.",
                string.Join("; ", failures));
    }

    /// <summary>
    /// Выкладывание списка на одном хранилище — в каждую папку с отчётами; если их нет,
    /// папка отчётов создаётся под корнем.
    /// </summary>
    private async Task PublishBlockListToAsync(
        HubStorageSettings storage, ClientBlockList blockList, CancellationToken cancellationToken)
    {
        var target = storage.ToTarget();
        var provider = await _storageFactory.CreateAsync(target, cancellationToken);

        await using (provider)
        {
            var folders = await FindReportFoldersAsync(provider, target.RemoteRootPath, storage.SearchDepth, cancellationToken);
            if (folders.Count == 0)
            {
                // Папки отчётов ещё нет — создаём её, чтобы список не ждал первого отчёта.
                var root = RemotePath.Combine(target.RemoteRootPath, "reports");
                // A reports folder is created under the root so that machines find the list before
                // their first report is uploaded.
                await provider.EnsureDirectoryAsync(root, cancellationToken);
                folders = [root];
            }

            foreach (var folder in folders)
                await PublishBlockListAsync(provider, storage.Id, folder, blockList, force: true, cancellationToken);
        }
    }

    /// <summary>Выкладывание подписанного списка и сертификата центра в одну папку.</summary>
    /// <param name="force">
    /// Записать даже тогда, когда список не менялся с прошлого раза.
    /// </param>
    private async Task PublishBlockListAsync(
        IStorageProvider provider, string storageKey, string folder,
        ClientBlockList list, bool force, CancellationToken cancellationToken)
    {
        var cacheKey = storageKey + "|" + folder;

        // Сравнивается содержимое списка без момента обновления и серийного номера.
        var comparable = list with { UpdatedAtUtc = default, Serial = 0 };
        var body = BackupJson.Serialize(comparable);
        // The comparison skips UpdatedAtUtc and Serial, so a list that only got a new serial or
        // timestamp is not uploaded again. Forced calls skip the cache and always write. The cache
        // is per storage and folder, so each folder is tracked on its own.
        if (!force && _publishedBlockList.TryGetValue(cacheKey, out var published) &&
            string.Equals(body, published, StringComparison.Ordinal))
            return;

        try
        {
            // The uploaded file is signed from the full list, including Serial and UpdatedAtUtc.
            // Only the cache comparison ignores those fields.
            var signed = await _authority.SignBlockListAsync(list, cancellationToken);
            var content = Encoding.UTF8.GetBytes(BackupJson.Serialize(signed));

            var remote = RemotePath.Combine(folder, "blocked.json");

            using (var buffer = new MemoryStream(content))
                await provider.UploadAsync(buffer, remote, content.Length, null, cancellationToken);

            // Рядом кладётся сертификат центра, чтобы машина могла проверить подпись списка.
            var certificate = _authority.AuthorityCertificateBytes();
            using (var buffer = new MemoryStream(certificate))
                await provider.UploadAsync(buffer, RemotePath.Combine(folder, "hub-ca.crt"),
                    certificate.Length, null, cancellationToken);

            // The cache is updated only after both the list and the certificate have been
            // uploaded. A failure on either file leaves the folder marked as not published.
            _publishedBlockList[cacheKey] = body;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Dropping the cache entry makes the next round upload this folder even if the list
            // has not changed. The rethrow reaches CollectFolderAsync, which logs it and keeps its
            // counts.
            _publishedBlockList.TryRemove(cacheKey, out _);
            _logger.LogError(ex, "Список отключённых клиентов не выложен в папку «{Folder}»", folder);
            throw;
        }
    }

    /// <summary>Замер хранилища от компьютера: принимается, если подпись сходится с одним из паспортов машины.</summary>
    private async Task HandleStorageUsageAsync(
        IStorageProvider provider, RemoteFileInfo file, CancellationToken cancellationToken)
    {
        var (usage, downloadFailed) = await TryDownloadAsync<StorageUsageReport>(provider, file, cancellationToken);
        if (downloadFailed)
            return;

        if (usage is not null)
        {
            // Достаточно одного паспорта машины с таким именем, с которым сходится подпись.
            var machine = (await _repository.GetMachineRowsAsync(usage.MachineName, cancellationToken))
                .FirstOrDefault(row => ClientIdentitySignature.VerifyStorageUsage(usage, new ClientIdentity
                {
                    ClientName = row.ClientName,
                    MachineName = row.MachineName,
                    PublicKey = row.PublicKey,
                    IssuedAtUtc = DateTimeOffset.UtcNow,
                    ExpiresAtUtc = DateTimeOffset.UtcNow,
                }));
            if (machine is not null)
                await _repository.SaveStorageUsageAsync(usage, cancellationToken);
            else
                _logger.LogInformation("Замер хранилища {Storage} от «{Machine}» не принят: подпись не сходится" +
                        " ни с одним паспортом машины", usage.StorageHost, usage.MachineName);
        }

        // Без удаления следующий круг прочитал бы тот же файл снова.
        await TryDeleteAsync(provider, file.FullPath, cancellationToken);
    }

    /// <summary>
    /// Принимает список заданий машины в книгу центра. У подписанного отчёта список принимается,
    /// только если подпись списка сходится с одним из ключей машины.
    /// </summary>
    private async Task SaveJobListAsync(
        BackupReport report, ReportSignatureState signature, CancellationToken cancellationToken)
    {
        if (report.Jobs is null)
            return;

        // Only reports whose state is Signed must prove their job list against a machine key. For
        // an Unsigned report, notVerified starts false, so its job list is saved without any
        // check.
        var notVerified = signature == ReportSignatureState.Signed;
        if (notVerified)
        {
            var machines = await _repository.GetMachineRowsAsync(report.MachineName, cancellationToken);
            notVerified = !machines.Any(row => SignsJobs(report, row));
        }

        if (notVerified)
        {
            _logger.LogWarning("Список заданий в отчёте {ReportId} машины «{Machine}» клиента «{Client}»" +
                    " не принят: подпись списка не сходится с ключом машины",
                report.ReportId, report.MachineName, report.ClientName);
            return;
        }

        await _repository.SaveMachineJobsAsync(report, cancellationToken);
    }

    /// <summary>Проверка подписи списка заданий отчёта ключом машины</summary>
    private static bool SignsJobs(BackupReport report, MachineRow machine) =>
        ClientIdentitySignature.VerifyJobs(report, new ClientIdentity
        {
            ClientName = machine.ClientName,
            MachineName = machine.MachineName,
            PublicKey = machine.PublicKey,
            IssuedAtUtc = DateTimeOffset.UtcNow,
            ExpiresAtUtc = DateTimeOffset.UtcNow,
        });

    /// <summary>Проверка подписи отчёта машины</summary>
    private static bool Signs(BackupReport report, MachineRow machine) =>
        ClientIdentitySignature.VerifyReport(report, new ClientIdentity
        {
            ClientName = machine.ClientName,
            MachineName = machine.MachineName,
            PublicKey = machine.PublicKey,
            IssuedAtUtc = DateTimeOffset.UtcNow,
            ExpiresAtUtc = DateTimeOffset.UtcNow,
        });

    /// <summary>Заявка машины на паспорт: разобрать, проверить против привязки и выдать паспорт</summary>
    /// <remarks>
    /// Пока в настройках выдача паспортов выключена, заявки остаются в ящике и разбираются после включения.
    /// </remarks>
    private async Task HandleIdentityRequestAsync(
        IStorageProvider provider,
        string storageKey,
        string folder,
        RemoteFileInfo file,
        HubSettings settings,
        CancellationToken cancellationToken)
    {
        // The request file is not read or deleted here, so it waits in the folder until issuing
        // passports is switched on.
        if (!settings.Signatures.IssuePassports)
            return;

        var (request, downloadFailed) = await TryDownloadAsync<ClientIdentityRequest>(
            provider, file, cancellationToken);
        if (downloadFailed)
            return;

        if (request is null)
        {
            await RejectRequestAsync(provider, storageKey, file, null,
                "заявка на паспорт не разобрана: файл испорчен", settings, cancellationToken);
            return;
        }

        if (!ClientIdentitySignature.VerifyRequest(request))
        {
            _logger.LogWarning("Заявка машины «{Machine}» отклонена: подпись заявки не сходится с ключом в ней",
                request.MachineName);

            await RejectRequestAsync(provider, storageKey, file, request,
                "подпись заявки на паспорт не сходится с ключом в ней: заявку подложили", settings, cancellationToken);
            return;
        }

        // Машина определяется прежде всего по тому же клиенту и имени, и только потом по ключу.
        var machines = await _repository.GetMachineRowsAsync(request.MachineName, cancellationToken);
        // The first match is a row for the same client, compared by normalized key, with a null
        // key treated as an empty string. Only if there is none does a row with the same public
        // key count as the known machine.
        var known = machines.FirstOrDefault(row =>
                        string.Equals(row.ClientKey, ClientKey.Normalize(request.ClientName) ?? string.Empty, StringComparison.Ordinal))
                    ?? machines.FirstOrDefault(row => string.Equals(row.PublicKey, request.PublicKey, StringComparison.Ordinal));

        var sameKey = known is not null && string.Equals(known.PublicKey, request.PublicKey, StringComparison.Ordinal);

        // Другой ключ на том же имени — переустановка Windows или подделка. Новый ключ принимается
        // только с разрешения на перевыпуск.
        if (known is not null && !sameKey && !known.ReissueAllowed)
        {
            _logger.LogError("Машина «{Machine}» клиента «{Client}» просит паспорт на другой ключ." +
                    " Это бывает после переустановки Windows, а бывает подделкой: разрешите перевыпуск" +
                    " в настройках центра, если машина ваша", request.MachineName, request.ClientName);

            await RejectRequestAsync(provider, storageKey, file, request,
                "машина просит паспорт на другой ключ. Так бывает после переустановки Windows —" +
                    " тогда нажмите «Перевыпуск» в «Подписях отчётов». Если машину не переустанавливали," +
                    " это подделка",
                settings, cancellationToken);
            return;
        }

        // The issue time and expiry are both taken from this single reading. For example, a
        // 365-day lifetime makes ExpiresAtUtc exactly 365 days after IssuedAtUtc.
        var now = _timeProvider.GetUtcNow();
        var identity = new ClientIdentity
        {
            ClientName = request.ClientName,
            MachineName = request.MachineName,
            PublicKey = request.PublicKey,
            IssuedAtUtc = now,
            ExpiresAtUtc = now + settings.Signatures.PassportLifetime,
        };

        var authority = await _authority.GetAuthorityAsync(cancellationToken);
        identity = ClientIdentitySignature.SignIdentity(identity, authority);

        var content = Encoding.UTF8.GetBytes(BackupJson.Serialize(identity));
        var remote = RemotePath.Combine(folder, identity.BuildFileName());

        // The passport is uploaded before any database change. The request file is deleted only at
        // the end, so if a later step throws, the request stays in the folder and is handled again
        // on the next round.
        using (var buffer = new MemoryStream(content))
            await provider.UploadAsync(buffer, remote, content.Length, null, cancellationToken);

        // Перевыпуск на новый ключ: ключ машины, место по лицензии и задания переносятся на новый ключ,
        // старый паспорт удаляется, отложенные отчёты машины возвращаются в разбор.
        if (known is not null && !sameKey)
        {
            // Order: the key is replaced first, then the seat and jobs move to the new key, the
            // old passport file is removed, and the reports set aside for this machine are
            // returned for parsing.
            await _repository.ReplaceMachineKeyAsync(
                request.MachineName, known.PublicKey, request.PublicKey, now, now + settings.Signatures.PassportLifetime,
                cancellationToken);

            var moved = await _repository.MoveSeatAsync(known.PublicKey, request.PublicKey, cancellationToken);
            if (moved)
                _logger.LogInformation("Место по лицензии машины «{Machine}» перенесено на её новый ключ",
                    request.MachineName);

            if (_jobs is not null && await _jobs.MoveMachineAsync(known.PublicKey, request.PublicKey, cancellationToken))
                _logger.LogInformation("Задания из центра машины «{Machine}» перенесены на её новый ключ",
                    request.MachineName);

            await TryDeleteAsync(provider,
                RemotePath.Combine(folder, ClientIdentity.FileNameFor(request.MachineName, known.PublicKey, ".identity.json")),
                cancellationToken);

            // Only reports recorded for this storage are renamed back. Their original names end in
            // .report.json again, so a later round parses them with the new key.
            await RestoreRejectedReportsAsync(provider, storageKey, request.MachineName, cancellationToken);
        }

        // This runs for every issued passport, whether first issue, renewal with the same key, or
        // reissue. Each one gets the same expiry, now plus PassportLifetime.
        await _repository.SaveMachineAsync(request.ClientName, request.MachineName, request.PublicKey,
            now, now + settings.Signatures.PassportLifetime, request.AppVersion, cancellationToken);

        await TryDeleteAsync(provider, file.FullPath, cancellationToken);

        _logger.LogInformation("Машине «{Machine}» клиента «{Client}» выдан паспорт до {Until}",
            request.MachineName, request.ClientName, identity.ExpiresAtUtc);

        // New-machine notices go out only when no row matched by client or by key.
        if (settings.Signatures.NotifyAboutNewMachines && known is null)
            await _notifier.NotifyAboutNewMachineAsync(request, settings, cancellationToken);
    }

    /// <summary>
    /// Проверка подписи отчёта по машине, к которой привязан клиент. Если клиент ещё не привязан,
    /// подпись сверяется со всеми паспортами машины с тем же именем, и при совпадении клиент
    /// привязывается к ней.
    /// </summary>
    private async Task<(ReportSignatureState State, string? Reason)> CheckSignatureAsync(
        BackupReport report, HubSettings settings, CancellationToken cancellationToken)
    {
        var machine = await _repository.GetMachineAsync(report.ClientName, report.MachineName, cancellationToken);

        // A missing signature is rejected when the client is already bound to this machine.
        // Otherwise it is rejected only when signatures are required.
        if (string.IsNullOrWhiteSpace(report.Signature))
        {
            if (machine is not null)
            {
                _logger.LogWarning("Отчёт машины «{Machine}» клиента «{Client}» пришёл без подписи," +
                    " хотя паспорт ей выдан", report.MachineName, report.ClientName);

                return (ReportSignatureState.Rejected,
                    "отчёт без подписи, хотя машине выдан паспорт: так выглядит подделка от её имени");
            }

            if (settings.Signatures.RequireSignature)
            {
                _logger.LogWarning("Отчёт машины «{Machine}» клиента «{Client}» отвергнут: подпись обязательна," +
                        " а её нет", report.MachineName, report.ClientName);

                return (ReportSignatureState.Rejected,
                    "подпись обязательна, а её нет: программа на машине прежней версии — обновите её до 1.2");
            }

            return (ReportSignatureState.Unsigned, null);
        }

        // The report is signed, but this client is not bound to the machine. Binding happens only
        // if some passport with the same machine name verifies the signature.
        if (machine is null)
        {
            // Клиент к машине не привязан: ищем паспорт машины с тем же именем, с которым сходится подпись.
            var owner = (await _repository.GetMachineRowsAsync(report.MachineName, cancellationToken))
                .FirstOrDefault(row => Signs(report, row));
            if (owner is not null)
            {
                await _repository.LinkClientToMachineAsync(report.ClientName, owner, report.AppVersion, cancellationToken);
                _logger.LogInformation("Машина «{Machine}» прислала отчёт за нового для неё клиента" +
                        " «{Client}»; клиент привязан к машине", report.MachineName, report.ClientName);

                if (settings.Signatures.NotifyAboutNewMachines)
                    await _notifier.NotifyAboutNewClientOnMachineAsync(report, owner, settings, cancellationToken);

                return (ReportSignatureState.Signed, null);
            }

            _logger.LogWarning("Отчёт машины «{Machine}» клиента «{Client}» подписан, но паспорт ей не выдавался",
                report.MachineName, report.ClientName);

            return settings.Signatures.RequireSignature
                ? (ReportSignatureState.Rejected,
                    "подпись обязательна, а машине паспорт не выдавался: проверьте, включена ли выдача паспортов")
                : (ReportSignatureState.Unsigned, null);
        }

        if (!Signs(report, machine))
        {
            _logger.LogError("Подпись отчёта машины «{Machine}» клиента «{Client}» не сходится с её ключом." +
                    " Отчёт не принят", report.MachineName, report.ClientName);

            return (ReportSignatureState.Rejected,
                "подпись не сходится с ключом машины. Если на ней переустановили Windows — нажмите" +
                    " «Перевыпуск» в «Подписях отчётов», и отложенные отчёты разберутся заново");
        }

        // The machine is touched only after its own key has verified the report.
        await _repository.TouchMachineAsync(report.ClientName, report.MachineName, report.AppVersion, cancellationToken);
        return (ReportSignatureState.Signed, null);
    }

    private enum ReportSignatureState
    {
        Signed,
        Unsigned,
        Rejected,
    }

    /// <summary>
    /// Переименование неразобранного файла в той же папке, чтобы следующий круг не встречал его снова,
    /// а тот, у кого испортился файл, нашёл его рядом с оригинальным местом.
    /// </summary>
    /// <returns>Новый путь или null, если отложить не удалось.</returns>
    private async Task<string?> TrySetAsideAsync(IStorageProvider provider, RemoteFileInfo file, CancellationToken cancellationToken)
    {
        // The new name no longer ends in .report.json or .request.json, so later rounds skip it.
        // If that name is already taken, a UTC timestamp in the form yyyyMMdd-HHmmss is inserted
        // before the suffix.
        var target = file.FullPath + ".неразобран";
        try
        {
            if (await provider.GetFileInfoAsync(target, cancellationToken) is not null)
                target = $"{file.FullPath}.{_timeProvider.GetUtcNow():yyyyMMdd-HHmmss}.неразобран";

            await provider.RenameAsync(file.FullPath, target, cancellationToken);
            _logger.LogWarning("Файл «{Name}» не принят и отложен в «{Target}»", file.Name, target);
            return target;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Не удалось отложить неразобранный файл «{Name}»", file.Name);
            return null;
        }
    }

    /// <summary>Отказ по заявке на паспорт: заявка удаляется, отказ записывается</summary>
    private async Task RejectRequestAsync(
        IStorageProvider provider, string storageKey, RemoteFileInfo file,
        ClientIdentityRequest? request, string reason, HubSettings settings, CancellationToken cancellationToken)
    {
        // The request is deleted before it is recorded, so both paths given to SaveRejectedAsync
        // are the path that no longer exists. A notice follows only when the save returns true.
        await TryDeleteAsync(provider, file.FullPath, cancellationToken);
        if (!await _repository.SaveRejectedAsync(file.FullPath, file.FullPath, request?.ClientName,
            request?.MachineName, reason, storageKey, cancellationToken))
            return;

        await _notifier.NotifyAboutRejectedAsync(request?.ClientName, request?.MachineName, reason, settings, cancellationToken);
    }

    /// <summary>
    /// Возвращение в разбор отложенных отчётов машины после перевыпуска её паспорта.
    /// </summary>
    private async Task RestoreRejectedReportsAsync(
        IStorageProvider provider, string storageKey, string machineName, CancellationToken cancellationToken)
    {
        foreach (var rejected in await _repository.TakeRejectedReportsOfMachineAsync(
                     machineName, storageKey, cancellationToken))
        {
            try
            {
                // The file is renamed back to its original path so that the report filter picks it
                // up again.
                await provider.RenameAsync(rejected.Path, rejected.OriginalPath, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Отложенный отчёт «{Path}» машины «{Machine}» не возвращён в разбор",
                    rejected.Path, machineName);
            }
        }
    }

    /// <summary>
    /// Отложение неразобранного файла с записью в книге центра и уведомлением
    /// (сбой отложения пишет <see cref="TrySetAsideAsync"/>).
    /// </summary>
    private async Task SetAsideRejectedAsync(
        IStorageProvider provider, string storageKey, RemoteFileInfo file, string? clientName,
        string? machineName, string? reason, HubSettings settings, CancellationToken cancellationToken)
    {
        var setAside = await TrySetAsideAsync(provider, file, cancellationToken);
        // If the rename failed, nothing is recorded and no notice is sent. The file keeps its name
        // and is met again on the next round.
        if (setAside is null)
            return;

        // A notice is sent only when SaveRejectedAsync returns true.
        if (!await _repository.SaveRejectedAsync(setAside, file.FullPath,
            clientName, machineName, reason, storageKey, cancellationToken))
            return;

        await _notifier.NotifyAboutRejectedAsync(clientName, machineName, reason, settings, cancellationToken);
    }

    /// <summary>
    /// Чтение файла как JSON с пропуском испорченного. Ошибка чтения или разбора не роняет
    /// забор. Файлы крупнее <see cref="MaxReportBytes"/> в память не тянутся.</summary>
    /// <param name="file">Файл с полным путём (как вернёт <see cref="IStorageProvider.ListFilesAsync"/>).</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <typeparam name="T">Ожидаемый тип в JSON.</typeparam>
    /// <returns>Значение или null, если файл слишком велик, пуст или не разобран; признак DownloadFailed — файл не прочитан с хранилища.</returns>
    private async Task<(T? Value, bool DownloadFailed)> TryDownloadAsync<T>(
        IStorageProvider provider, RemoteFileInfo file, CancellationToken cancellationToken) where T : class
    {
        // The size is the one reported by the listing, so an oversized file is refused without
        // being downloaded; a file that turns out larger while downloading is refused the same way.
        if (file.SizeBytes > MaxReportBytes)
        {
            _logger.LogWarning("Файл «{Name}» размером {Size} байт слишком велик для отчёта (предел {Limit})" +
                    " и пропущен", file.Name, file.SizeBytes, MaxReportBytes);
            return (null, false);
        }

        string json;
        try
        {
            using var buffer = new BoundedBuffer(MaxReportBytes);
            await provider.DownloadAsync(file.FullPath, buffer, null, cancellationToken);
            json = Encoding.UTF8.GetString(buffer.ToArray());
        }
        catch (InvalidDataException ex)
        {
            _logger.LogWarning("Файл «{Name}» слишком велик для отчёта ({Reason}) и пропущен", file.Name, ex.Message);
            return (null, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Файл «{Name}» не прочитан с хранилища: {Reason}. Файл остаётся, его заберёт следующий опрос",
                file.Name, HubErrorText(ex));
            return (null, true);
        }

        try
        {
            // Deserialize returning null, as for a JSON literal null, is treated as an empty file.
            if (BackupJson.Deserialize<T>(json) is { } value)
                return (value, false);

            _logger.LogWarning("Файл «{Name}» пуст и пропущен", file.Name);
            return (null, false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            _logger.LogWarning(ex, "Файл «{Name}» не разобран: содержимое не похоже на отчёт", file.Name);
            return (null, false);
        }
    }

    /// <summary>
    /// Причина сбоя для журнала — пользовательский текст ошибки, если он есть, иначе тип и сообщение исключения.
    /// </summary>
    private static string HubErrorText(Exception ex) => ex is BackupManagerException be
        ? be.UserMessage
        : ex.GetType().Name + ": " + ex.Message;

    /// <summary>Удаление разобранного файла; сбой удаления только пишется в журнал.</summary>
    private async Task TryDeleteAsync(IStorageProvider provider, string path, CancellationToken cancellationToken)
    {
        try
        {
            await provider.DeleteFileAsync(path, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Разобранный отчёт «{Path}» удалить не удалось", path);
        }
    }
}
