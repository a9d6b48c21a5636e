using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Application.Jobs;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Security;

namespace BackupManager.Hub.Services;

/// <summary>
/// Ведение заданий офиса: какие задания каждой машине, выкладка этих
/// заданий в её папку рядом с лицензиями и приём ответа машины — какие
/// задания она в итоге взяла.
/// <para>
/// Файлы пересобираются редко: только когда задания сохранены заново
/// или выложенный файл требует переиздания.
/// </para>
/// </summary>
public sealed class ManagedJobsPublisher
{
    /// <summary>
    /// Ответ машины мал (задания и водяные знаки без чувствительных данных),
    /// но он приходит с недоверенного сервера хранилища; предел не даёт
    /// прочитать в память подменённый файл любого размера.
    /// </summary>
    public const long MaxStateBytes = 1024 * 1024;

    private readonly HubJobRepository _jobs;
    private readonly HubRepository _repository;
    private readonly HubCertificateAuthority _authority;
    private readonly ISecretStore _secrets;
    private readonly HubNotifier _notifier;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<ManagedJobsPublisher> _logger;

    /// <summary>
    /// Что уже лежит в хранилище по каждому пути: повторные циклы не гоняют
    /// неизменившийся файл через интернет и не перепечатывают строки в
    /// журнале. Хранится с ключом хранилища: перепоставленный ключ по тому
    /// же адресу — другое хранилище, и задания в него выкладываются заново.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _published = new(StringComparer.Ordinal);

    /// <summary>
    /// Какой размер и время изменения были у ответов машин в прошлых циклах.
    /// Ответ не перечитывается, пока не изменится. Ключ включает ключ
    /// хранилища, иначе файл с тем же именем на другом хранилище не
    /// перечитался бы.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Size, DateTimeOffset? Modified, DateTimeOffset At)> _statesSeen = new(StringComparer.Ordinal);

    /// <summary>
    /// Ответ машины мог не принять выложенный файл из-за временной ошибки:
    /// подтверждение не несёт времени и не сверяется с выложенным, так что
    /// переделанный файл порой не перечитается по размеру и времени. Раз в
    /// десять минут тот же ответ перечитывается заново.
    /// </summary>
    private static readonly TimeSpan StateRereadInterval = TimeSpan.FromMinutes(10);

    public ManagedJobsPublisher(
        HubJobRepository jobs,
        HubRepository repository,
        HubCertificateAuthority authority,
        ISecretStore secrets,
        HubNotifier notifier,
        TimeProvider timeProvider,
        ILogger<ManagedJobsPublisher> logger)
    {
        _jobs = jobs;
        _repository = repository;
        _authority = authority;
        _secrets = secrets;
        _notifier = notifier;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Готовит файлы заданий к выкладке: собирает и подписывает новые.
    /// Ошибка сборки одной машины не роняет круга — её файл остаётся
    /// прежним, а причина записывается в список машин.
    /// </summary>
    public async Task<ManagedJobsRound> BeginAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<HubJobMachineRow> rows = await _jobs.GetMachinesAsync(cancellationToken);
        var machines = MachineSeatCandidate.Group(await _repository.GetMachinesAsync(cancellationToken));

        // Строка заданий не хранит имя машины: ищем по ключу, чтобы пересобранный
        // файл сразу показывал новое имя, иначе имя заморозилось бы до первой
        // правки заданий.
        var byKey = machines.Values.SelectMany(list => list)
            .GroupBy(machine => machine.PublicKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        X509Certificate2? authority = null;

        foreach (HubJobMachineRow row in rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string name = byKey.TryGetValue(row.PublicKey, out MachineSeatCandidate? machine) ? machine.MachineName : row.MachineName;

            try
            {
                string? json = row.PublishedJson;
                if (NeedsBuild(row))
                {
                    // The authority certificate is loaded at most once per round, and only if some
                    // machine needs a build.
                    authority ??= await _authority.GetAuthorityAsync(cancellationToken);
                    json = await BuildAsync(row, name, authority, cancellationToken);
                }

                // `json` is null only for a machine that has never been published and whose build
                // was refused. Such a machine gets no file in this round.
                if (json is not null)
                {
                    files[row.MachineId] = json;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Файл заданий компьютера «{Machine}» не собран, следующий опрос попробует снова", name);
                // Прежний файл не заменяется ошибкой сборки: лучше вчерашнее задание, чем ответ без файла.
                if (row.PublishedJson is not null)
                {
                    files[row.MachineId] = row.PublishedJson;
                }

                // A failure to record the reason is itself swallowed, so one machine's database
                // error does not stop the other machines.
                await TrySetProblemAsync(row, "Файл заданий не собран: " + ErrorText(ex), cancellationToken);
            }
        }

        // Rows are keyed by machine id. A duplicate machine id would make ToDictionary throw and
        // fail the round.
        return new ManagedJobsRound(machines, files,
            rows.ToDictionary(row => row.MachineId, StringComparer.Ordinal));
    }

    /// <summary>
    /// Выкладывает файлы заданий в хранилище и выкладывает сертификат
    /// центра (файл «hub-ca.crt»), если его в папке нет.
    /// </summary>
    public async Task PublishAsync(
        IStorageProvider provider,
        string storageKey,
        string folder,
        IReadOnlyList<RemoteFileInfo> files,
        ManagedJobsRound round,
        CancellationToken cancellationToken)
    {
        // With no files to publish, nothing is uploaded, the authority certificate included.
        if (round.Files.Count == 0)
        {
            return;
        }

        // Names are matched ignoring case, so an existing "HUB-CA.CRT" or "PC1.jobs.json" counts
        // as present.
        HashSet<string> present = files.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var targets = new List<(string Name, string Json, string MachineName)>();
        foreach (RemoteFileInfo file in files)
        {
            if (!file.Name.EndsWith(".identity.json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            MachineSeatCandidate? machine = LicenseGrantPublisher.FindMachine(file.Name, round.MachinesByTag);
            if (machine is not null && round.Files.TryGetValue(HubJobRepository.MachineIdFor(machine.PublicKey), out string? json))
            {
                // The job file sits next to the identity file and shares its stem. Example:
                // "pc1.identity.json" becomes "pc1.jobs.json".
                targets.Add((file.Name[..^".identity.json".Length] + ".jobs.json",
                             json, machine.MachineName));
            }
        }

        if (targets.Count == 0)
        {
            return;
        }

        // The certificate is uploaded only when at least one job file goes to this folder. Its
        // failure is logged and does not stop the job uploads.
        if (!present.Contains("hub-ca.crt"))
        {
            try
            {
                byte[] certificate = _authority.AuthorityCertificateBytes();
                using var stream = new MemoryStream(certificate);
                await provider.UploadAsync(stream,
                    RemotePath.Combine(folder, "hub-ca.crt"),
                    certificate.Length, cancellationToken: cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex,
                    "Сертификат центра не выложен в папку «{Folder}»: задания там проверить будет нечем", folder);
            }
        }

        foreach ((string name, string json, string machineName) in targets)
        {
            string path = RemotePath.Combine(folder, name);
            string cacheKey = storageKey + "|" + path;
            // A file is skipped only if it still appears in the folder listing and the cached text
            // for this storage and path matches exactly. A file deleted from the folder is
            // uploaded again even when its contents have not changed.
            if (present.Contains(name) && _published.TryGetValue(cacheKey, out string? published) && string.Equals(published, json, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                using var stream = new MemoryStream(bytes);
                await provider.UploadAsync(stream, path, bytes.Length, cancellationToken: cancellationToken);
                // The cache is updated only after the upload succeeds.
                _published[cacheKey] = json;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Запись в кэше удаляется, чтобы следующий цикл выложил файл снова.
                _published.TryRemove(cacheKey, out _);
                _logger.LogError(ex, "Задания компьютера «{Machine}» не выложены как «{Path}», следующий опрос попробует снова", machineName, path);
            }
        }
    }

    /// <summary>
    /// Читает ответы машин: какие задания та применила, нужна ли переиздача,
    /// об ошибке — сообщение по каждой версии ошибки отдельно.
    /// Ответ, который центр не признаёт (машины с таким именем нет в
    /// паспортах, подпись не сходится, метка ключа не та), не трогает базу.
    /// Один и тот же ответ не перечитывается, пока не изменится.
    /// </summary>
    public async Task ReadStatesAsync(
        IStorageProvider provider,
        string storageKey,
        IReadOnlyList<RemoteFileInfo> files,
        ManagedJobsRound round,
        HubSettings settings,
        CancellationToken cancellationToken)
    {
        foreach (RemoteFileInfo file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!file.Name.EndsWith(".jobs-state.json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string stem = file.Name[..^".jobs-state.json".Length];
            MachineSeatCandidate? machine = LicenseGrantPublisher.FindMachine(stem + ".identity.json", round.MachinesByTag);
            if (machine is null)
            {
                _logger.LogDebug("Ответ «{Name}»: такой машины с паспортом центр не знает, ответ пропущен", file.Name);
                continue;
            }

            string cacheKey = storageKey + "|" + file.FullPath;
            DateTimeOffset now = _timeProvider.GetUtcNow();
            // A reply is skipped only if its size and modification time both match the last
            // successful read and that read is under ten minutes old. If the storage reports no
            // modification time, the reply is read every cycle.
            if (_statesSeen.TryGetValue(cacheKey, out var seen)
                && seen.Size == file.SizeBytes
                && seen.Modified.HasValue
                && seen.Modified == file.ModifiedUtc
                && now - seen.At < StateRereadInterval)
            {
                continue;
            }

            try
            {
                await ReadStateAsync(provider, file, machine, round, settings, cancellationToken);
                // The cache is written only after a full read. `now` is taken before the download,
                // so the ten-minute window starts at the read, not at its end.
                _statesSeen[cacheKey] = (file.SizeBytes, file.ModifiedUtc, now);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Залипнувшая запись не перечитывалась бы ни по размеру, ни по
                // времени.
                _statesSeen.TryRemove(cacheKey, out _);
                _logger.LogWarning(ex, "Ответ о заданиях «{Path}» не разобран: {Reason}", file.FullPath, ErrorText(ex));
            }
        }
    }

    /// <summary>
    /// Переносит задания машины со старого ключа на новый.
    /// </summary>
    public Task<bool> MoveMachineAsync(string oldPublicKey, string newPublicKey, CancellationToken cancellationToken)
        => _jobs.MoveMachineAsync(oldPublicKey, newPublicKey, cancellationToken);

    /// <summary>
    /// Нужна ли пересборка файла. Машина под ведением пересобирается, когда
    /// сохранённая редакция заданий не совпадает с выложенной; машина вне
    /// ведения — когда у неё лежит файл с заданиями или файл без
    /// записанной редакции, чтобы выложить пустой список.
    /// </summary>
    internal static bool NeedsBuild(HubJobMachineRow row) => row.Managed
        ? row.Revision != row.PublishedRevision
        : row.PublishedJson is not null && (row.PublishedJobCount > 0 || row.PublishedRevision < 0);

    /// <summary>
    /// Почему задания нельзя разослать — текст причины, или
    /// <see langword="null"/>, если всё на месте.
    /// </summary>
    public static string? Problem(IReadOnlyList<BackupJob> jobs)
    {
        // Each job is checked in turn: the validator, then the per-job rules, then the password
        // names. The checks stop at the first reason found. The rules for the whole list run last,
        // and they are the only check an empty list gets.
        foreach (BackupJob job in jobs)
        {
            try
            {
                JobValidator.EnsureValid(job);
            }
            catch (ConfigurationException ex)
            {
                return ex.UserMessage;
            }

            string? rules = ManagedJobRules.Problem(job);
            if (rules is not null) return rules;

            // Имя пароля должно быть таким, какое выдаёт центр, иначе пароль
            // не найдётся.
            string? badId = ManagedJobRules.SecretIds(job)
                .FirstOrDefault(id => id.Length > 0 && !HubJobSecrets.IsValid(id));
            if (badId is not null)
            {
                return $"Задание «{job.Name}»: пароль «{badId}» записан под именем, которое центр не выдаёт. " +
                       "Сохраните задание заново.";
            }
        }

        return ManagedJobRules.Problem(jobs);
    }

    /// <summary>
    /// Собирает файл заданий машины и возвращает его json. Файл подписывается
    /// сертификатом центра. Пустой список заданий разрешён и значит «снять
    /// всё» на той машине: это машина, ведение которой выключено.
    /// </summary>
    private async Task<string?> BuildAsync(
        HubJobMachineRow row,
        string machineName,
        X509Certificate2 authority,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<BackupJob> jobs;
        if (row.Managed)
        {
            IReadOnlyList<BackupJob> stored = await _jobs.GetJobsAsync(row.MachineId, cancellationToken);
            // Every stored job is marked as managed by the hub before validation and signing,
            // whatever the stored flag says.
            jobs = stored.Select(job => job with { ManagedByHub = true }).ToList();
        }
        else
        {
            jobs = [];
        }

        string keyTag = ClientIdentity.KeyTag(row.PublicKey);
        IReadOnlyList<ManagedSecret> sealedSecrets = [];
        // Passwords are sealed only when validation passed. Sealing can still refuse the machine
        // and return its own reason.
        string? problem = Problem(jobs);
        if (problem is null)
        {
            (sealedSecrets, problem) = await SealAsync(jobs, row.PublicKey, keyTag, machineName, cancellationToken);
        }

        if (problem is not null)
        {
            // The reason is logged and stored only when its text changes, so a refusal that
            // repeats each cycle is logged once.
            if (!string.Equals(problem, row.Problem, StringComparison.Ordinal))
            {
                _logger.LogWarning("Задания компьютера «{Machine}» не выложены: {Problem}", machineName, problem);
                await _jobs.SetProblemAsync(row.MachineId, problem, cancellationToken);
            }

            // Отказ не останавливает выкладку остальных машин и не меняет
            // уже лежащий файл машины. Машина с прежним файлом продолжает
            // работать по нему, причина уходит в список машин.
            return row.PublishedJson;
        }

        DateTimeOffset issuedAt = _timeProvider.GetUtcNow();
        // The serial always exceeds the last one issued, even if the clock went back, and
        // otherwise follows the clock in milliseconds. Example: last serial 1700000000000 and a
        // clock reading 1699999999000 give 1700000000001; last serial 5 and the same clock give
        // 1699999999000.
        long serial = Math.Max(row.Serial + 1, issuedAt.ToUnixTimeMilliseconds());
        var payload = new ManagedJobsPayload
        {
            MachineName = machineName,
            MachineKeyTag = keyTag,
            Serial = serial,
            IssuedAtUtc = issuedAt,
            Jobs = jobs,
            Secrets = sealedSecrets
        };

        // The serialized payload is signed and the signed envelope is serialized again. The
        // publication and its serial are saved before the file is returned for upload.
        var file = ManagedJobsSignature.SignJobs(BackupJson.Serialize(payload), authority);
        string fileJson = BackupJson.Serialize(file);

        await _jobs.SavePublicationAsync(row.MachineId, machineName, row.Revision, serial, fileJson, jobs.Count, cancellationToken);
        _logger.LogInformation("Задания компьютера «{Machine}» собраны для выкладки: №{Serial}, заданий {Count}{Farewell}",
            machineName, serial, jobs.Count, row.Managed ? string.Empty : " (ведение выключено — пустой список)");
        return fileJson;
    }

    /// <summary>
    /// Прячет пароли заданий под ключом машины: в файле они выходят только
    /// так. Если не сохранён пароль шифрования архива, вся машина
    /// останавливается сразу — иначе задание ушло бы без пароля и молча
    /// не работало. Прочие отсутствующие пароли пропускаются.
    /// </summary>
    private async Task<(IReadOnlyList<ManagedSecret> Secrets, string? Problem)> SealAsync(
        IReadOnlyList<BackupJob> jobs,
        string publicKey,
        string keyTag,
        string machineName,
        CancellationToken cancellationToken)
    {
        var archiveSecrets = jobs.Select(job => job.ArchivePasswordSecretId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var sealedSecrets = new List<ManagedSecret>();

        foreach (BackupJob job in jobs)
        {
            // Empty names are dropped and repeated names within one job are sealed once.
            foreach (string secretId in ManagedJobRules.SecretIds(job).Where(id => id.Length > 0).Distinct(StringComparer.Ordinal))
            {
                if (sealedSecrets.Any(s => s.SecretId == secretId))
                {
                    continue;
                }

                string id = HubJobSecrets.Ensure(secretId, $"Пароль задания «{job.Name}» компьютера «{machineName}»");
                // A missing or empty password counts as not saved. An archive password refuses the
                // whole machine and returns no sealed passwords, while any other missing password
                // is left out of the file.
                if (await _secrets.GetAsync(id, cancellationToken) is not { Length: > 0 } password)
                {
                    if (archiveSecrets.Contains(id))
                    {
                        return ([], $"Задание «{job.Name}»: шифрование архива включено, а пароль шифрования в центре не сохранён. " +
                                    "Откройте задание и введите пароль.");
                    }

                    continue;
                }

                sealedSecrets.Add(new ManagedSecret
                {
                    SecretId = id,
                    Sealed = MachineSecretBox.Seal(password, publicKey, MachineSecretBox.Context(id, keyTag))
                });
            }
        }

        return (sealedSecrets, null);
    }

    private async Task ReadStateAsync(
        IStorageProvider provider,
        RemoteFileInfo file,
        MachineSeatCandidate machine,
        ManagedJobsRound round,
        HubSettings settings,
        CancellationToken cancellationToken)
    {
        // The limit is checked against the size from the folder listing, before anything is
        // downloaded, and again while downloading, since a storage may serve more than it lists.
        if (file.SizeBytes > MaxStateBytes)
        {
            // Файл мог быть вброшен злоумышленником: не читаем его целиком.
            _logger.LogWarning("Ответ о заданиях «{Name}» размером {Size} байт слишком велик (предел {Limit}) и пропущен",
                file.Name, file.SizeBytes, MaxStateBytes);
            return;
        }

        string json;
        using (var buffer = new BoundedBuffer(MaxStateBytes))
        {
            await provider.DownloadAsync(file.FullPath, buffer, cancellationToken: cancellationToken);
            json = Encoding.UTF8.GetString(buffer.ToArray());
        }

        MachineJobsState? state;
        MachineJobsStateFile? envelope;
        try
        {
            envelope = BackupJson.Deserialize<MachineJobsStateFile>(json);
            // The reply is parsed twice: first the signed envelope, then the state in its
            // `Payload` string. A JSON error in either one rejects the whole reply.
            state = envelope is null ? null : BackupJson.Deserialize<MachineJobsState>(envelope.Payload);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Испорченный или чужой файл; повтор на новом цикле.
            _logger.LogWarning(ex, "Ответ о заданиях «{Name}» не разобран: содержимое не похоже на ответ программы", file.Name);
            return;
        }

        if (envelope is null || state is null)
        {
            _logger.LogWarning("Ответ о заданиях «{Name}» пуст и пропущен", file.Name);
            return;
        }

        // The signature is checked against the key from the machine's identity file, before the
        // state's contents are used. The state was parsed only to reject malformed files early.
        if (!ManagedJobsSignature.VerifyState(envelope, machine.PublicKey))
        {
            _logger.LogWarning("Ответ о заданиях «{Name}» не принят: подпись не сходится с ключом машины «{Machine}» из паспорта",
                file.Name, machine.MachineName);
            return;
        }

        // Ответ машины от имени чужой забирал бы чужие задания и сбросил бы
        // чужой запрос переиздачи.
        string expectedTag = ClientIdentity.KeyTag(machine.PublicKey);
        // Key tags are compared without regard to case.
        if (!string.Equals(state.MachineKeyTag, expectedTag, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Ответ о заданиях «{Name}» не принят: внутри метка ключа {Inside}, а у машины «{Machine}» — {Expected}",
                file.Name, state.MachineKeyTag, machine.MachineName, expectedTag);
            return;
        }

        string machineId = HubJobRepository.MachineIdFor(machine.PublicKey);
        // Only a reply payload that differs from the stored one goes on to the reissue and failure
        // checks. Resending the same reply triggers neither.
        bool changed = await _jobs.SaveStateAsync(machine.PublicKey, machine.MachineName, state.ReportedAtUtc, envelope.Payload, cancellationToken);
        if (!changed)
        {
            return;
        }

        round.Rows.TryGetValue(machineId, out HubJobMachineRow? row);
        // `round.Rows` was taken in BeginAsync. If the machine has no job row, the known serial
        // counts as 0, so any positive applied serial requests a reissue.
        if (state.AppliedSerial > (row?.Serial ?? 0))
        {
            _logger.LogWarning(
                "Компьютер «{Machine}» применил задания №{Applied}, а центр выкладывал не дальше №{Serial}: база центра старше компьютера " +
                "(восстановлена из копии?). Задания будут выложены заново с новым номером",
                machine.MachineName, state.AppliedSerial, row?.Serial ?? 0L);
            await _jobs.RequestReissueAsync(machineId, state.AppliedSerial, cancellationToken);
        }

        // The failure is marked as notified before the alert is sent. A failed send is only
        // logged, and the next read of the same failed serial does not alert.
        // `MarkFailureNotifiedAsync` runs only for status "error" with a failed serial.
        bool failureNew = state.Status == "error" && state.FailedSerial is long failed
                          && await _jobs.MarkFailureNotifiedAsync(machineId, failed, cancellationToken);
        if (failureNew)
        {
            string why = string.IsNullOrWhiteSpace(state.Message) ? "программа причину не указала" : state.Message.Trim();
            _logger.LogWarning("Компьютер «{Machine}» не применил задания №{Serial}: {Reason}",
                machine.MachineName, state.FailedSerial, why);
            try
            {
                await _notifier.AnnounceAsync(
                    $"⚠️ Задания не применены на компьютере {machine.MachineName}: {why}\n" +
                    $"Файл заданий №{state.FailedSerial}. Исправьте задания в центре: «Шаблоны заданий» → компьютер.", settings, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Сообщение о непринятых заданиях компьютера «{Machine}» не отправлено", machine.MachineName);
            }
        }
    }

    private async Task TrySetProblemAsync(HubJobMachineRow row, string problem, CancellationToken cancellationToken)
    {
        try
        {
            await _jobs.SetProblemAsync(row.MachineId, problem, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Причина невыложенных заданий компьютера «{Machine}» не записана", row.MachineName);
        }
    }

    /// <summary>
    /// Hub exceptions show their user message with technical details, and any other exception shows
    /// its type name and message.
    /// </summary>
    private static string ErrorText(Exception ex) => ex is BackupManagerException bm
        ? bm.UserMessage + " (" + bm.TechnicalDetails + ")"
        : ex.GetType().Name + ": " + ex.Message;
}
