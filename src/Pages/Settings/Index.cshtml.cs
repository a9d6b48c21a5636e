/*
 * Backs the hub's settings page, covering the network ports, service restart, backup storage, the
 * hub's own backup, the administrator password and report signatures. Each POST handler reads the
 * current HubSettings, validates the form values, and saves an edited copy built with record
 * `with` expressions. Passwords go to ISecretStore under fixed secret ids, not into the settings
 * record. Handlers that only save queue a message with Say and redirect, so the follow-up GET
 * rebuilds the page. Handlers that show a multi-line CheckResult return Page() instead, so they
 * must call LoadAsync themselves to fill every property the page reads.
 */
using System.Diagnostics;
using System.Globalization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using BackupManager.Infrastructure.Storage;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages.Settings;

/// <summary>Настройки центра: хранилище, расписания, пароль администратора.</summary>
public sealed class IndexModel : HubPageModel
{
    /// <summary>
    /// Every handler reads a fresh settings record from here and saves the whole record back, not
    /// just the section it changed.
    /// </summary>
    private readonly HubSettingsRepository _settings;
    private readonly HubRepository _repository;
    private readonly ISecretStore _secrets;
    private readonly IStorageProviderFactory _storageFactory;
    private readonly HubSelfBackupService _selfBackups;
    private readonly ReportCollector _collector;
    private readonly HubUpdates _updates;
    private readonly ILogger<IndexModel> _logger;

    public IndexModel(HubSettingsRepository settings, HubRepository repository, ISecretStore secrets,
        IStorageProviderFactory storageFactory, HubSelfBackupService selfBackups, ReportCollector collector,
        HubUpdates updates, ILogger<IndexModel> logger)
    {
        _settings = settings;
        _repository = repository;
        _secrets = secrets;
        _storageFactory = storageFactory;
        _selfBackups = selfBackups;
        _collector = collector;
        _updates = updates;
        _logger = logger;
    }

    /// <summary>
    /// Stays the default until LoadAsync runs. Handlers that redirect never fill it, because the
    /// GET after the redirect does.
    /// </summary>
    public HubSettings Settings { get; private set; } = HubSettings.Default;
    /// <summary>
    /// Only whether a storage password exists is loaded. The secret itself never reaches the page.
    /// </summary>
    public bool StoragePasswordSaved { get; private set; }
    /// <summary>
    /// Lives only for the current render, so only handlers that return Page() set it. Redirecting
    /// handlers report through Say instead.
    /// </summary>
    public string? CheckResult { get; private set; }
    public IReadOnlyList<HubSelfBackupRecord> SelfBackups { get; private set; } = Array.Empty<HubSelfBackupRecord>();
    public DateTimeOffset? LastSelfBackupUtc { get; private set; }
    public string? SelfBackupError { get; private set; }

    /// <summary>Машины, сгруппированные в карточки.</summary>
    public IReadOnlyList<MachineCard> Machines { get; private set; } = Array.Empty<MachineCard>();

    /// <summary>Последняя известная версия программы.</summary>
    public Version? LatestProgramVersion { get; private set; }

    /// <summary>Старее ли версия на машине, чем последняя известная.</summary>
    public bool IsOutdated(MachineRow machine) => HubUpdates.IsOutdated(machine.AppVersion, LatestProgramVersion);
    /// <summary>
    /// Filled by LoadAsync with at most 30 rejected entries from the repository.
    /// </summary>
    public IReadOnlyList<RejectedRow> Rejected { get; private set; } = Array.Empty<RejectedRow>();

    public async Task OnGetAsync(CancellationToken cancellationToken) => await LoadAsync(cancellationToken);

    /// <summary>Сохраняет сетевые порты центра. Служба подхватит их при перезапуске.</summary>
    public async Task<IActionResult> OnPostNetworkAsync(int localPort, int securePort, string publicHostNames,
        CancellationToken cancellationToken)
    {
        // Read before validation but used only on the success path.
        var settings = await _settings.GetAsync(cancellationToken);
        // Zero passes this range check. The next check treats zero as a switched-off entry, which
        // is why both ports at zero are refused.
        if (localPort is < 0 or > 65535 || securePort is < 0 or > 65535)
        {
            Say("Порт должен быть числом от 0 до 65535.", "bad");
            return RedirectToPage();
        }

        if (localPort == 0 && securePort == 0)
        {
            Say("Нельзя выключить оба входа: центр станет недоступен.", "bad");
            return RedirectToPage();
        }

        // Names may be split by commas, semicolons or spaces. Example: "hub.local; Hub.LOCAL,
        // backup" gives ["hub.local", "backup"], because Distinct ignores case and keeps the first
        // spelling. A null input gives an empty list.
        var names = (publicHostNames ?? string.Empty)
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only stored. The running service keeps its old ports until it is restarted.
        await _settings.SaveAsync(settings with
        {
            Network = settings.Network with { LocalPort = localPort, SecurePort = securePort, PublicHostNames = names }
        }, cancellationToken);
        Say("Сетевые настройки сохранены. Перезапустите службу «MibeTro», чтобы они применились.", "warn");
        return RedirectToPage();
    }

    /// <summary>Перезапускает службу Windows. На контейнере, где служба не установлена, успешно не пройдёт.</summary>
    public IActionResult OnPostRestartService(CancellationToken cancellationToken)
    {
        // The restart below relies on cmd.exe and the Windows service commands, so other systems
        // get only a hint.
        if (!OperatingSystem.IsWindows())
        {
            Say("Перезапуск из интерфейса возможен только для службы Windows. В контейнере выполните docker restart mibetro.",
                "warn");
            return RedirectToPage();
        }

        // In the cmd line, `&` runs each command whatever the previous one returned, so the start
        // runs even if the stop fails.
        try
        {
            // Перезапуск запрашивает не сама служба: она обязана ответить клиенту и сбросить журнал.
            // Задержка даёт этому ответу дойти.
            var start = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c timeout /t 3 /nobreak > nul & net stop MibeTro & net start MibeTro",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // The process is not awaited, and disposing the handle does not end it. The handler
            // returns while the timeout is still counting down.
            using var process = Process.Start(start);
            _logger.LogWarning("Служба центра перезапускается по команде администратора");
            Say("Служба перезапускается. Обновите страницу через 10–15 секунд — если меняли порт, откройте центр по новому адресу.",
                "warn");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Перезапустить службу не удалось");
            // Reached only if the cmd process cannot be launched. Failures of the stop or start
            // commands themselves never reach this handler.
            Say($"Перезапустить службу не удалось: {HubFormat.Explain(ex)}. " +
                "Выполните в командной строке: sc stop MibeTro и sc start MibeTro", "bad");
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostStorageAsync(
        StorageKind kind, string host, int port, string? username, string? password,
        string remoteRootPath, int searchDepth, int silenceHours,
        string? thumbprint, bool trustAnyCertificate, bool usePassiveMode, string? s3Bucket, string? s3Region,
        CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);
        // An out-of-range port (0, negative, or above 65535) is replaced by the previously saved
        // port before PortFor applies the chosen kind. SearchDepth is clamped, so 9 becomes 5 and
        // -1 becomes 0. Text fields are trimmed, and null becomes empty.
        var storage = (settings.Storage with
        {
            Kind = kind,
            Host = (host ?? string.Empty).Trim(),
            Port = HubStorageSettings.PortFor(kind, port is > 0 and < 65536 ? port : settings.Storage.Port),
            Username = (username ?? string.Empty).Trim(),
            RemoteRootPath = RemotePath.Normalize(remoteRootPath ?? "/"),
            SearchDepth = Math.Clamp(searchDepth, 0, 5),
            TrustAnyCertificate = trustAnyCertificate,
            UsePassiveMode = usePassiveMode
        }).WithServerFields(thumbprint, s3Bucket, s3Region);

        // Clamped to 2–720 hours, so 0 becomes 2 hours and 1000 becomes 720 hours (30 days).
        var silence = TimeSpan.FromHours(Math.Clamp(silenceHours, 2, 720));
        await _settings.SaveAsync(settings with { Storage = storage, SilenceAlarm = silence }, cancellationToken);

        // A blank field keeps the stored password, so saving the form without retyping it does not
        // wipe the secret. A non-blank value is stored untrimmed.
        if (!string.IsNullOrWhiteSpace(password))
            await _secrets.SetAsync(storage.PasswordSecretId, password, cancellationToken);

        Say("Настройки хранилища сохранены.", "ok");
        return RedirectToPage();
    }

    /// <summary>Получает сертификат или ключ сервера хранилища и запоминает его отпечаток.</summary>
    public async Task<IActionResult> OnPostTrustCertificateAsync(CancellationToken cancellationToken)
    {
        // Works from the saved settings, not the form, so a changed but unsaved host is not
        // probed.
        await LoadAsync(cancellationToken);

        if (!Settings.Storage.IsConfigured)
        {
            CheckResult = "Сначала укажите адрес и имя пользователя, затем сохраните настройки.";
            return Page();
        }

        // Plain FTP, WebDAV over http, and other kinds that present no certificate or host key
        // stop here.
        if (!StorageCertificateProbe.HasServerIdentity(Settings.Storage.ToTarget()))
        {
            CheckResult = "Сертификат есть только у FTPS и WebDAV по https, ключ сервера — у SFTP. Выберите такой вид подключения и сохраните.";
            return Page();
        }

        try
        {
            var isSftp = Settings.Storage.Kind == StorageKind.Sftp;
            // A missing secret is passed to the probe as an empty string.
            var current = await _secrets.GetAsync(Settings.Storage.PasswordSecretId, cancellationToken) ?? string.Empty;
            var info = await StorageCertificateProbe.ProbeAsync(
                Settings.Storage.ToTarget(), current, _logger, cancellationToken);
            if (info is null)
            {
                CheckResult = "Сервер не предъявил сертификат. Проверьте адрес и порт.";
                return Page();
            }

            // Запоминается отпечаток, а не сам сертификат; доверие к любому сертификату при этом снимается.
            var settings = await _settings.GetAsync(cancellationToken);
            // SFTP stores the value as the SSH host key fingerprint and leaves TrustAnyCertificate
            // as it was. Other kinds store a TLS thumbprint and switch off trust-any, so only the
            // pinned certificate is accepted.
            var pinned = isSftp
                ? settings.Storage with { SshHostKeyFingerprint = info.Thumbprint }
                : settings.Storage with { TlsCertificateThumbprint = info.Thumbprint, TrustAnyCertificate = false };
            await _settings.SaveAsync(settings with { Storage = pinned }, cancellationToken);
            _logger.LogInformation(isSftp
                ? "Ключ SSH хранилища принят, отпечаток {Thumbprint}"
                : "Сертификат хранилища принят, отпечаток {Thumbprint}", info.Thumbprint);

            // Reloaded so that the rendered page shows the pinned value along with the message.
            await LoadAsync(cancellationToken);
            CheckResult = isSftp
                ? string.Join(Environment.NewLine,
                    "Ключ SSH сервера запомнен — дальше центр подключается только к серверу с этим ключом.",
                    $"Сервер: {info.Subject}",
                    $"Отпечаток: {info.Thumbprint}")
                : string.Join(Environment.NewLine,
                    "Сертификат сервера запомнен — дальше принимается только он.",
                    $"Кому выдан: {info.Subject}",
                    $"Кем выдан: {info.Issuer}",
                    $"Действует: {HubFormat.Full(info.ValidFromUtc)} — {HubFormat.Full(info.ValidToUtc)}",
                    $"Отпечаток SHA-256: {CertificateThumbprint.ForDisplay(info.Thumbprint)}",
                    info.SelfSigned
                        ? "Сертификат сервер выпустил сам — для QNAP и Synology это обычное дело."
                        : "Сертификат выдан сторонним центром сертификации.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Сертификат хранилища получить не удалось");
            CheckResult = $"Сертификат получить не удалось: {HubFormat.Explain(ex)}";
        }

        return Page();
    }

    public async Task<IActionResult> OnPostTestStorageAsync(CancellationToken cancellationToken)
    {
        await LoadAsync(cancellationToken);
        if (!Settings.Storage.IsConfigured)
        {
            CheckResult = "Хранилище не настроено: укажите адрес и имя пользователя.";
            return Page();
        }

        // The test targets the "reports" folder under the configured root, not the root itself.
        var folder = RemotePath.Combine(Settings.Storage.RemoteRootPath, "reports");

        try
        {
            // `await using` disposes the provider even when the test throws.
            await using var provider = await _storageFactory.CreateAsync(Settings.Storage.ToTarget(), cancellationToken);
            var result = await provider.TestConnectionAsync(folder, cancellationToken);
            // Each step becomes one line. Example: a successful step "Login" with details "ok"
            // gives "✓ Login — ok", and a failed step without details gives "✗ Login".
            var lines = result.Steps.Select(s => $"{(s.Success ? "✓" : "✗")} {s.Name}{Detail(s.Details)}");
            CheckResult = result.Summary + Environment.NewLine + string.Join(Environment.NewLine, lines);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Проверка хранилища не прошла");
            CheckResult = $"Подключиться не удалось: {HubFormat.Explain(ex)}";
        }

        return Page();
    }

    /// <summary>Сохраняет расписание, пароль и состав копии, которую центр делает сам о себе.</summary>
    /// <remarks>
    /// Пустой пароль к архиву означает «оставить как есть» — иначе любое обычное сохранение настроек
    /// сняло бы защиту. Отдельный флажок снимает пароль явно.
    /// </remarks>
    public async Task<IActionResult> OnPostSelfBackupAsync(
        bool enabled, bool includeSecrets, bool notifyOnFailure, int day, string time,
        int incrementalCount, int keepChains, string? remoteFolderName,
        string? archivePassword, bool clearArchivePassword, CancellationToken cancellationToken)
    {
        // The number is cast straight to DayOfWeek, so 0 is Sunday and 6 is Saturday.
        if (day is < 0 or > 6)
        {
            Say("День недели выбран неверно.", "bad");
            return RedirectToPage();
        }

        // Invariant parsing also accepts a day part, so "1.02:00" parses as 26 hours and is then
        // rejected by the one-day bound. "-01:00" fails the zero bound.
        if (!TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out var timeOfDay)
            || timeOfDay < TimeSpan.Zero || timeOfDay >= TimeSpan.FromDays(1))
        {
            Say("Время копии указано неверно: нужен вид ЧЧ:ММ.", "bad");
            return RedirectToPage();
        }

        if (incrementalCount is < 0 or > 30 || keepChains is < 1 or > 20)
        {
            Say("Добавочных копий — от 0 до 30, хранимых цепочек — от 1 до 20.", "bad");
            return RedirectToPage();
        }

        // Whitespace is trimmed first, then outer slashes, so " /hub/ " becomes "hub". Inner
        // slashes stay, and any ".." rejects the name.
        var folder = (remoteFolderName ?? string.Empty).Trim().Trim('/');
        if (folder.Length == 0 || folder.Contains("..", StringComparison.Ordinal))
        {
            Say("Папка на хранилище указана неверно.", "bad");
            return RedirectToPage();
        }

        var settings = await _settings.GetAsync(cancellationToken);
        // Unlike the storage password, this one is trimmed, so a value of only spaces counts as
        // blank and keeps the current protection.
        var password = (archivePassword ?? string.Empty).Trim();
        var protect = settings.SelfBackup.PasswordProtected;
        var note = string.Empty;
        // When the clear box is ticked, any newly typed password is ignored and the stored secret
        // is deleted.
        if (clearArchivePassword)
        {
            await _secrets.DeleteAsync(HubSelfBackupSettings.PasswordSecretId, cancellationToken);
            protect = false;
            note = " Пароль к архиву снят: следующая копия будет открытой.";
        }
        else if (password.Length > 0)
        {
            // The eight-character minimum applies after trimming. A too-short value returns before
            // anything is saved or deleted.
            if (password.Length < 8)
            {
                Say("Пароль к архиву короче восьми знаков.", "bad");
                return RedirectToPage();
            }

            await _secrets.SetAsync(HubSelfBackupSettings.PasswordSecretId, password, cancellationToken);
            protect = true;
            note = " Пароль к архиву сохранён — запишите его отдельно: без него копию не открыть.";
        }

        // If the password was neither cleared nor replaced, `protect` keeps the previously saved
        // PasswordProtected value.
        await _settings.SaveAsync(settings with
        {
            SelfBackup = settings.SelfBackup with
            {
                Enabled = enabled,
                IncludeSecrets = includeSecrets,
                NotifyOnFailure = notifyOnFailure,
                Day = (DayOfWeek)day,
                TimeOfDay = timeOfDay,
                IncrementalCount = incrementalCount,
                KeepChains = keepChains,
                RemoteFolderName = folder,
                PasswordProtected = protect
            }
        }, cancellationToken);

        Say("Расписание копии центра сохранено." + note, "ok");
        return RedirectToPage();
    }

    /// <summary>Делает копию центра немедленно — по текущим настройкам, а не обязательно по расписанию.</summary>
    public Task<IActionResult> OnPostRunSelfBackupAsync(CancellationToken cancellationToken) =>
        RunSelfBackupAsync(forceFull: false, cancellationToken);

    /// <summary>Полная копия со свежей цепочкой.</summary>
    public Task<IActionResult> OnPostRunFullSelfBackupAsync(CancellationToken cancellationToken) =>
        RunSelfBackupAsync(forceFull: true, cancellationToken);

    /// <summary>
    /// Runs the backup through HubSelfBackupService with the given forceFull flag. It reloads the
    /// page data on both outcomes, so the backup list and last-error fields reflect the attempt.
    /// </summary>
    private async Task<IActionResult> RunSelfBackupAsync(bool forceFull, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _selfBackups.RunAsync(forceFull, cancellationToken);
            await LoadAsync(cancellationToken);
            // A full backup is labelled "полная". Any other type shows its position in the chain,
            // for example "добавочная №3".
            CheckResult = string.Join(Environment.NewLine,
                $"Копия центра создана: {result.FileName}",
                $"Вид: {(result.Type == BackupType.Full ? "полная" : $"добавочная №{result.ChainIndex}")}",
                $"Файлов: {result.FileCount}, размер архива: {HubFormat.Size(result.ArchiveSizeBytes)}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Копия центра из настроек не сделана");
            await LoadAsync(cancellationToken);
            CheckResult = $"Копию центра сделать не удалось: {HubFormat.Explain(ex)}";
        }

        return Page();
    }

    public async Task<IActionResult> OnPostPasswordAsync(
        string current, string password, string repeat, CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);
        // The current password is checked against the stored administration record and its own
        // login before any new value is looked at.
        if (!AdminPassword.Verify(settings.Administration, settings.Administration.Login, current))
        {
            Say("Текущий пароль не подходит.", "bad");
            return RedirectToPage();
        }

        // The length is measured untrimmed, and a null password counts as empty, so it fails here.
        if ((password ?? string.Empty).Length < 8)
        {
            Say("Новый пароль короче восьми знаков.", "bad");
            return RedirectToPage();
        }

        // The comparison is ordinal, so it is case-sensitive and compares exact characters.
        if (!string.Equals(password, repeat, StringComparison.Ordinal))
        {
            Say("Новый пароль и повтор не совпали.", "bad");
            return RedirectToPage();
        }

        await _settings.SaveAsync(
            settings with { Administration = AdminPassword.WithPassword(settings.Administration, password) },
            cancellationToken);
        _logger.LogInformation("Пароль администратора изменён");
        Say("Пароль изменён.", "ok");
        return RedirectToPage();
    }

    /// <summary>
    /// Appends " — details" to a test step line only when there is non-blank text.
    /// </summary>
    private static string Detail(string? details) =>
        string.IsNullOrWhiteSpace(details) ? string.Empty : " — " + details;

    /// <summary>Переключатели подписи отчётов.</summary>
    public async Task<IActionResult> OnPostSignaturesAsync(
        bool issuePassports, bool requireSignature, bool notifyAboutNewMachines, CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);

        // Checked only when the requirement is being switched on. Re-saving while it is already on
        // skips the machine count.
        if (requireSignature && !settings.Signatures.RequireSignature)
        {
            // Требовать подпись, когда ни у кого её нет, значит отрезать всех сразу.
            var machines = await _repository.GetMachinesAsync(cancellationToken);
            // Refuses only when no machines are known at all. Whether the known machines actually
            // hold passports is not checked here.
            if (machines.Count == 0)
            {
                Say("Требовать подпись пока нельзя: ни одна машина ещё не получила паспорт. " +
                    "Обновите программу у клиентов и дождитесь их первых отчётов.", "bad");
                return RedirectToPage();
            }
        }

        await _settings.SaveAsync(settings with
        {
            Signatures = settings.Signatures with
            {
                IssuePassports = issuePassports,
                RequireSignature = requireSignature,
                NotifyAboutNewMachines = notifyAboutNewMachines
            }
        }, cancellationToken);
        Say(requireSignature
            ? "Подпись отчётов теперь обязательна: отчёты без подписи приниматься не будут."
            : "Настройки подписей сохранены.", "ok");
        return RedirectToPage();
    }

    /// <summary>Разрешает машине получить новый паспорт.</summary>
    public async Task<IActionResult> OnPostAllowReissueAsync(string clientKey, string machineKey, CancellationToken cancellationToken)
    {
        // Null keys become empty strings. A false result from the repository means the pair was
        // not found, and it is shown as a warning.
        var allowed = await _repository.AllowMachineReissueAsync(clientKey ?? string.Empty, machineKey ?? string.Empty, cancellationToken);
        Say(allowed
            ? "Перевыпуск разрешён: машина получит новый паспорт при ближайшей отправке отчёта."
            : "Такой машины в списке нет.", allowed ? "ok" : "warn");
        return RedirectToPage();
    }

    /// <summary>Убирает машину из списка центра вместе с её файлом паспорта на хранилище.</summary>
    public async Task<IActionResult> OnPostForgetMachineAsync(string clientKey, string machineKey, CancellationToken cancellationToken)
    {
        // The machine row is fetched first because its name and public key are needed for the file
        // deletion after ForgetMachineAsync removes it.
        var machines = await _repository.GetMachinesAsync(cancellationToken);
        var machine = machines.FirstOrDefault(m => m.ClientKey == (clientKey ?? string.Empty) && m.MachineKey == (machineKey ?? string.Empty));
        // Short-circuits, so ForgetMachineAsync runs only when the row was found in the list.
        if (machine is null || !await _repository.ForgetMachineAsync(clientKey ?? string.Empty, machineKey ?? string.Empty, cancellationToken))
        {
            Say("Такой машины в списке нет: обновите страницу.", "warn");
            return RedirectToPage();
        }

        try
        {
            // Runs after the row is already removed. If it throws, the machine stays forgotten in
            // the hub while its passport files remain on storage.
            var deleted = await _collector.DeletePassportFilesAsync(machine.MachineName, machine.PublicKey, cancellationToken);
            Say($"Машина «{machine.MachineName}» убрана, файлов паспорта удалено: {deleted}. " +
                "Если программа на ней работает, она сама попросит паспорт заново и снова появится в списке — " +
                "придёт сообщение о новой машине. Чтобы машина не вернулась, отключите её клиента.", "ok");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Файл паспорта машины «{Machine}» с хранилища не удалён", machine.MachineName);
            Say($"Машина «{machine.MachineName}» убрана из центра, но файл её паспорта на хранилище удалить " +
                $"не удалось: {HubFormat.Explain(ex)}. Пока файл лежит, программа считает паспорт действующим " +
                "и шлёт подписанные отчёты, а центр принимает их как неподписанные.", "warn");
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Fills every property the page reads. Settings come first, because the storage secret id is
    /// taken from them.
    /// </summary>
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        Settings = await _settings.GetAsync(cancellationToken);
        StoragePasswordSaved = await _secrets.ExistsAsync(Settings.Storage.PasswordSecretId, cancellationToken);

        var state = await _selfBackups.GetStateAsync(cancellationToken);
        // Sorted newest first by creation time.
        SelfBackups = state.Items.OrderByDescending(i => i.CreatedAtUtc).ToList();
        LastSelfBackupUtc = state.LastSuccessUtc;
        SelfBackupError = state.LastError;

        Machines = MachineCard.Group(await _repository.GetMachinesAsync(cancellationToken));
        // Derived from the AppVersion values of the loaded machine rows and used by IsOutdated to
        // flag each machine.
        LatestProgramVersion = _updates.LatestKnownProgramVersion(Machines.Select(m => m.Row.AppVersion));
        // Limited to the 30 rejected entries the repository returns for this count.
        Rejected = await _repository.GetRejectedAsync(30, cancellationToken);
    }
}
