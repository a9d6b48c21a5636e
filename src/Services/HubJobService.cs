using BackupManager.Application.Jobs;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Hub.Data;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// Ведёт задания компьютеров из центра.
///
/// Центр не шлёт компьютеру ни команд, ни каналов: только сохраняет задания,
/// и компьютер подбирает их на следующем опросе.
///
/// Пароли хранилищ, архива и БД задания хранятся тут в хранилище секретов
/// центра. Их вводят в центре и отдают вместе с заданием.
/// </summary>
public sealed class HubJobService
{
    private readonly HubJobRepository _jobs;
    private readonly HubRepository _repository;
    private readonly ISecretStore _secrets;
    private readonly CollectTrigger? _trigger;
    private readonly ILogger<HubJobService> _logger;

    public HubJobService(
        HubJobRepository jobs,
        HubRepository repository,
        ISecretStore secrets,
        ILogger<HubJobService> logger,
        CollectTrigger? trigger = null)
    {
        _jobs = jobs;
        _repository = repository;
        _secrets = secrets;
        _logger = logger;
        _trigger = trigger;
    }

    /// <summary>
    /// Список компьютеров С1: все, что присылали метки действия, и те, с
    /// кем в центре ведут задания (карточка без входа — только они).
    /// </summary>
    public async Task<IReadOnlyList<HubJobComputer>> GetComputersAsync(CancellationToken cancellationToken)
    {
        // ToDictionary throws if the repository returns the same MachineId twice.
        var cards = (await _jobs.GetMachinesAsync(cancellationToken))
            .ToDictionary(c => c.MachineId, StringComparer.Ordinal);
        var counts = await _jobs.GetJobCountsAsync(cancellationToken);

        var withPassport = MachineSeatCandidate.Group(await _repository.GetMachinesAsync(cancellationToken))
            .Values.SelectMany(list => list).ToList();
        var computers = withPassport.Select(machine =>
        {
            // The id is derived from the public key, which is what links a machine to its card and
            // job count.
            var id = HubJobRepository.MachineIdFor(machine.PublicKey);
            // A machine may have no card. Its count then defaults to 0.
            cards.TryGetValue(id, out var card);
            return new HubJobComputer(
                id, machine.PublicKey, machine.MachineName, machine.ClientNames,
                machine.LastSeenUtc, card, counts.GetValueOrDefault(id), HasPassport: true);
        }).ToList();

        var known = computers.Select(c => c.MachineId).ToHashSet(StringComparer.Ordinal);
        // Machines known only from a card are listed only if managed or holding jobs. Their
        // ClientNames is empty and LastSeenUtc is MinValue.
        computers.AddRange(cards.Values
            .Where(card => !known.Contains(card.MachineId) && (card.Managed || counts.GetValueOrDefault(card.MachineId) > 0))
            .Select(card => new HubJobComputer(
                card.MachineId, card.PublicKey, card.MachineName, [], DateTimeOffset.MinValue,
                card, counts.GetValueOrDefault(card.MachineId), HasPassport: false)));

        return computers.OrderBy(c => c.MachineName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<HubJobComputer?> GetComputerAsync(string? machineId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(machineId)) return null;
        var computers = await GetComputersAsync(cancellationToken);
        // The incoming id is trimmed and lowered, then compared with ==, which is ordinal.
        return computers.FirstOrDefault(c => c.MachineId == machineId.Trim().ToLowerInvariant());
    }

    public Task<IReadOnlyList<BackupJob>> GetJobsAsync(HubJobComputer computer, CancellationToken cancellationToken) =>
        _jobs.GetJobsAsync(computer.MachineId, cancellationToken);

    public Task<BackupJob?> GetJobAsync(HubJobComputer computer, Guid jobId, CancellationToken cancellationToken) =>
        _jobs.GetJobAsync(computer.MachineId, jobId, cancellationToken);

    public Task<IReadOnlyList<BackupJob>> GetTemplatesAsync(CancellationToken cancellationToken) =>
        _jobs.GetTemplatesAsync(cancellationToken);

    public Task<BackupJob?> GetTemplateAsync(Guid templateId, CancellationToken cancellationToken) =>
        _jobs.GetTemplateAsync(templateId, cancellationToken);

    /// <summary>
    /// Есть ли в центре сохранённый пароль с таким именем. Сам пароль при
    /// этом не читается.
    /// </summary>
    public async Task<bool> HasSecretAsync(string? secretId, CancellationToken cancellationToken) =>
        HubJobSecrets.IsValid(secretId) && await _secrets.ExistsAsync(secretId!, cancellationToken);

    /// <summary>
    /// Передать заданиям компьютера расписание из центра или вернуть ему
    /// своё. Сами задания из центра не убираются — ведение можно
    /// включить обратно.
    /// </summary>
    public async Task<string?> SetManagedAsync(HubJobComputer computer, bool managed, CancellationToken cancellationToken)
    {
        // False means the flag already had the requested value. In that case there is no log entry
        // and no wake.
        if (!await _jobs.SetManagedAsync(computer.PublicKey, computer.MachineName, managed, cancellationToken))
            return managed
                ? $"Задания компьютера «{computer.MachineName}» уже ведёт центр."
                : $"Центр и так не ведёт задания компьютера «{computer.MachineName}».";

        _logger.LogInformation(
            "Ведение заданий компьютера «{Machine}» из центра {State}",
            computer.MachineName, managed ? "включено" : "выключено");
        // The trigger is optional. Without it, computers see the change on their regular poll.
        _trigger?.Wake();
        return managed
            ? $"Центр ведёт задания компьютера «{computer.MachineName}»: файл заданий уйдёт с ближайшим опросом. Компьютер применит его, если администратор компьютера разрешил это в программе."
            : $"Центр больше не ведёт задания компьютера «{computer.MachineName}»: компьютер получит пустой список, и задания из центра с него уйдут. Задания остаются в центре — включите ведение снова, чтобы вернуть их.";
    }

    /// <summary>
    /// Сохранить задание компьютера. Пароли, не введённые сейчас (поле
    /// пусто), остаются: в форме их не показывают, пустое поле — не
    /// причина их забыть.
    ///
    /// Если у задания включено шифрование архива, пароль к нему должен быть
    /// введён сейчас или уже сохранён в центре.
    /// </summary>
    public async Task<string?> SaveJobAsync(
        HubJobComputer computer, BackupJob job, string? storagePassword, string? archivePassword,
        CancellationToken cancellationToken)
    {
        var previous = await _jobs.GetJobAsync(computer.MachineId, job.Id, cancellationToken);

        // Новое задание сверх предела не заводят; правку уже заведённого
        // пускают, иначе за верхней границей от них не избавиться.
        if (previous is null && await _jobs.CountJobsAsync(computer.MachineId, cancellationToken) >= ManagedJobRules.MaxJobs)
            return $"У компьютера уже {ManagedJobRules.MaxJobs} заданий из центра — больше программа не примет.";

        // The check runs before any password is written, so a rejected job changes nothing in the
        // secret store.
        var problem = await CheckAsync(job, archivePassword, cancellationToken);
        if (problem is not null) return problem;

        await SaveSecretsAsync(job, previous, storagePassword, archivePassword, cancellationToken);
        await _jobs.SaveJobAsync(computer.PublicKey, computer.MachineName, job, cancellationToken);

        _logger.LogInformation(
            "Задание «{Job}» компьютера «{Machine}» {Action} в центре",
            job.Name, computer.MachineName, previous is null ? "заведено" : "изменено");
        _trigger?.Wake();
        return null;
    }

    /// <summary>Убрать задание из центра: с компьютера уйдёт тем же опросом.</summary>
    public async Task<bool> DeleteJobAsync(HubJobComputer computer, Guid jobId, CancellationToken cancellationToken)
    {
        var job = await _jobs.DeleteJobAsync(computer.MachineId, jobId, cancellationToken);
        if (job is null) return false;

        // Secrets are removed only when the job really existed and has been deleted.
        await DeleteSecretsAsync(job, cancellationToken);
        _logger.LogInformation(
            "Задание «{Job}» компьютера «{Machine}» убрано в центре", job.Name, computer.MachineName);
        _trigger?.Wake();
        return true;
    }

    /// <summary>
    /// Завести задание из шаблона: копию с новым кодом и каждым паролем —
    /// своим. Значения паролей шаблона копируются под новые имена.
    /// </summary>
    public async Task<(BackupJob? Job, string? Reason)> CreateFromTemplateAsync(
        HubJobComputer computer, Guid templateId, CancellationToken cancellationToken)
    {
        var template = await _jobs.GetTemplateAsync(templateId, cancellationToken);
        if (template is null)
            return (null, "Такого шаблона нет — его уже убрали. Обновите страницу.");

        // This path always creates a new job, so the limit is checked unconditionally.
        if (await _jobs.CountJobsAsync(computer.MachineId, cancellationToken) >= ManagedJobRules.MaxJobs)
            return (null, $"У компьютера «{computer.MachineName}» уже {ManagedJobRules.MaxJobs} заданий из центра.");

        var renames = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each distinct secret id of the template gets exactly one fresh id, remembered in
        // renames. If two places in the template share a secret, the copies share the new one too.
        // Because every id is replaced, no job ever points at a template's secret.
        var job = RemapSecrets(template, id => renames.TryGetValue(id, out var fresh) ? fresh : renames[id] = HubJobSecrets.NewId())
            with
            {
                // A fresh Id ensures the copy never overwrites the template or another job.
                Id = Guid.NewGuid(),
                ManagedByHub = true,
            };

        // Шаблон проверяют так же, как задание: с ошибкой его не заводят.
        var templateProblem = ManagedJobsPublisher.Problem([job]);
        if (templateProblem is not null)
            return (null, "Шаблон «" + template.Name + "» с ошибкой: " + templateProblem);

        // Values are copied only after the check above has passed, so a faulty template leaves no
        // orphaned secrets under new names.
        foreach (var (from, to) in renames)
        {
            var secret = await _secrets.GetAsync(HubJobSecrets.Ensure(from, "Пароль шаблона «" + template.Name + "»"), cancellationToken);
            // A template secret that is missing or empty is not copied. The new id is then left
            // without a value.
            if (secret is { Length: > 0 })
                await _secrets.SetAsync(HubJobSecrets.Ensure(to, "Пароль задания «" + job.Name + "»"), secret, cancellationToken);
        }

        await _jobs.SaveJobAsync(computer.PublicKey, computer.MachineName, job, cancellationToken);
        _logger.LogInformation(
            "Компьютеру «{Machine}» заведено задание «{Job}» из шаблона", computer.MachineName, job.Name);
        _trigger?.Wake();
        return (job, null);
    }

    /// <summary>
    /// Завести задание из шаблона на нескольких компьютерах: по одной записи
    /// на каждое завершённое заведение. Пароль у каждого задания свой — тот
    /// же разворот, что у одиночного заведения.
    /// </summary>
    public async Task<TemplateApplyResult> ApplyTemplateAsync(
        Guid templateId, IEnumerable<string> machineIds, CancellationToken cancellationToken)
    {
        var computers = await GetComputersAsync(cancellationToken);

        var created = new List<string>();
        var failed = new List<string>();
        var unmanaged = new List<string>();
        // Distinct stops a repeated id in one request from creating two copies on the same
        // machine.
        foreach (var machineId in machineIds.Distinct(StringComparer.Ordinal))
        {
            // The computer list is read once before the loop. The job limit is still recounted
            // inside CreateFromTemplateAsync for each machine.
            var computer = computers.FirstOrDefault(c => c.MachineId == machineId);
            if (computer is null)
            {
                failed.Add("компьютер не найден — обновите страницу");
                continue;
            }

            var (_, reason) = await CreateFromTemplateAsync(computer, templateId, cancellationToken);
            if (reason is not null)
            {
                failed.Add($"{computer.MachineName}: {reason}");
                continue;
            }

            created.Add(computer.MachineName);
            // Managed comes from the snapshot taken before the loop. This lists machines whose
            // jobs the hub did not manage at that moment.
            if (!computer.Managed) unmanaged.Add(computer.MachineName);
        }

        return new TemplateApplyResult(created, failed, unmanaged);
    }

    /// <summary>Сохранить шаблон. Пароли — так же, как у задания.</summary>
    public async Task<string?> SaveTemplateAsync(
        BackupJob template, string? storagePassword, string? archivePassword,
        CancellationToken cancellationToken)
    {
        var problem = await CheckAsync(template, archivePassword, cancellationToken);
        if (problem is not null) return problem;

        // previous is read after the check. It drives secret cleanup and the wording of the log
        // entry.
        var previous = await _jobs.GetTemplateAsync(template.Id, cancellationToken);
        await SaveSecretsAsync(template, previous, storagePassword, archivePassword, cancellationToken);
        await _jobs.SaveTemplateAsync(template, cancellationToken);

        _logger.LogInformation(
            "Шаблон задания «{Template}» {Action}", template.Name, previous is null ? "заведён" : "изменён");
        return null;
    }

    /// <summary>Убрать шаблон. Заведённые из него задания остаются.</summary>
    public async Task<bool> DeleteTemplateAsync(Guid templateId, CancellationToken cancellationToken)
    {
        // Template secrets can be deleted here because jobs created from the template hold copies
        // under their own ids.
        var template = await _jobs.DeleteTemplateAsync(templateId, cancellationToken);
        if (template is null) return false;

        await DeleteSecretsAsync(template, cancellationToken);
        _logger.LogInformation("Шаблон задания «{Template}» убран", template.Name);
        return true;
    }

    /// <summary>
    /// То, что центр проверяет до сохранения, — чтобы плохое задание не уехало
    /// компьютеру.
    /// </summary>
    private async Task<string?> CheckAsync(
        BackupJob job, string? archivePassword, CancellationToken cancellationToken)
    {
        var problem = ManagedJobsPublisher.Problem([job]);
        if (problem is not null) return problem;

        var archive = job.ArchivePasswordSecretId;
        // Encryption is acceptable if a password was entered now or the store already holds one
        // under this id.
        if (archive is not null && string.IsNullOrEmpty(archivePassword) &&
            !await _secrets.ExistsAsync(HubJobSecrets.Ensure(archive, "Пароль шифрования задания «" + job.Name + "»"), cancellationToken))
            return "Введите пароль шифрования архива: без него копии не открыть, а сохранённого пароля у задания нет.";

        return null;
    }

    /// <summary>
    /// Разложить пароли задания по местам: введённые — в свои, а места,
    /// которые задание больше не использует (пароль шифрования выключили или
    /// задание перешло с одного хранилища на другое), — убрать.
    /// </summary>
    private async Task SaveSecretsAsync(
        BackupJob job, BackupJob? previous, string? storagePassword, string? archivePassword,
        CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(storagePassword))
            await _secrets.SetAsync(HubJobSecrets.Ensure(job.Storage.PasswordSecretId, "Пароль хранилища задания «" + job.Name + "»"), storagePassword, cancellationToken);
        // An archive password is stored only when the job has an archive secret id. A password
        // entered for a job without encryption is ignored.
        if (!string.IsNullOrEmpty(archivePassword) && job.ArchivePasswordSecretId is { } archiveSecret)
            await _secrets.SetAsync(HubJobSecrets.Ensure(archiveSecret, "Пароль шифрования задания «" + job.Name + "»"), archivePassword, cancellationToken);

        // A new job has nothing to clean up. Otherwise, any secret the previous version used but
        // the current one no longer references is deleted, but only if its id passes IsValid.
        if (previous is null) return;
        var used = ManagedJobRules.SecretIds(job).ToHashSet(StringComparer.Ordinal);
        foreach (var secret in ManagedJobRules.SecretIds(previous).Where(id => !used.Contains(id) && HubJobSecrets.IsValid(id)))
            await _secrets.DeleteAsync(secret, cancellationToken);
    }

    private async Task DeleteSecretsAsync(BackupJob job, CancellationToken cancellationToken)
    {
        // Distinct stops a secret shared by several places from being deleted more than once.
        foreach (var secret in ManagedJobRules.SecretIds(job).Where(HubJobSecrets.IsValid).Distinct(StringComparer.Ordinal))
            await _secrets.DeleteAsync(secret, cancellationToken);
    }

    /// <summary>
    /// Копия задания, в которой каждое непустое имя пароля заменено через
    /// <paramref name="map"/>; пустые имена остаются как есть.
    /// </summary>
    internal static BackupJob RemapSecrets(BackupJob job, Func<string, string> map)
    {
        // Null and empty ids pass through unchanged, and map is never called for them.
        string? Remap(string? id) => string.IsNullOrEmpty(id) ? id : map(id);

        return job with
        {
            Storage = job.Storage with
            {
                PasswordSecretId = Remap(job.Storage.PasswordSecretId),
            },
            AdditionalStorages = job.AdditionalStorages.Select(s => s with
            {
                PasswordSecretId = Remap(s.PasswordSecretId),
            }).ToList(),
            Database = job.Database is { } database
                ? database with { PasswordSecretId = Remap(database.PasswordSecretId) }
                : null,
            ArchivePasswordSecretId = job.ArchivePasswordSecretId is { } archive
                ? Remap(archive)
                : null,
            OneC = job.OneC is { } onec
                ? onec with
                {
                    Bases = onec.Bases.Select(b => b with { PasswordSecretId = Remap(b.PasswordSecretId) }).ToList(),
                }
                : null,
        };
    }
}

/// <summary>Компьютер С1 на странице заданий: кто он и сколько у него заданий из центра.</summary>
public sealed record HubJobComputer(
    string MachineId,
    string PublicKey,
    string MachineName,
    IReadOnlyList<string> ClientNames,
    DateTimeOffset LastSeenUtc,
    HubJobMachineRow? Card,
    int JobCount,
    bool HasPassport)
{
    public string KeyTag => ClientIdentity.KeyTag(PublicKey);
    /// <summary>
    /// A computer without a card counts as not managed.
    /// </summary>
    public bool Managed => Card?.Managed ?? false;
}
