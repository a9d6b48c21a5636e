/*
 * Page model for the hub's additional report storages and for direct report reception. Each post
 * handler reads the whole settings record from the repository, builds a changed copy with `with`
 * and saves it back, then redirects. Storage passwords are kept apart in the secret store under an
 * id derived from the storage id. The Test and TrustCertificate handlers, and GET, must call
 * LoadAsync before Find, because Find searches the Settings property that LoadAsync fills;
 * OpenAsync then fills the form state. These handlers answer with Page() so that CheckResult
 * reaches the view.
 */
using System.Security.Cryptography;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Core.Storage;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using BackupManager.Infrastructure.Storage;
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace BackupManager.Hub.Pages.Settings;

/// <summary>
/// Дополнительные хранилища, с которых центр забирает отчёты, и приём отчётов напрямую. Пароли здесь
/// не показываются и не возвращаются в поля: пустое поле при сохранении значит «оставить как есть».
/// </summary>
public sealed class StoragesModel : HubPageModel
{
    private readonly HubSettingsRepository _settings;
    private readonly ISecretStore _secrets;
    private readonly IStorageProviderFactory _storageFactory;
    /// <summary>
    /// Source of the shared connection code for direct reception; it is read in LoadAsync and
    /// replaced in OnPostRenewCodeAsync.
    /// </summary>
    private readonly HubDirectAccess _direct;
    private readonly ILogger<StoragesModel> _logger;

    public StoragesModel(HubSettingsRepository settings, ISecretStore secrets, IStorageProviderFactory storageFactory,
        HubDirectAccess direct, ILogger<StoragesModel> logger)
    {
        _direct = direct;
        _settings = settings;
        _secrets = secrets;
        _storageFactory = storageFactory;
        _logger = logger;
    }

    /// <summary>
    /// Stays HubSettings.Default until LoadAsync runs, so CanAdd and Find see an empty storage list
    /// in any handler that skips LoadAsync; Save and Delete read the settings themselves instead.
    /// </summary>
    public HubSettings Settings { get; private set; } = HubSettings.Default;

    /// <summary>Открытое для правки хранилище; <see cref="HubStorageSettings.Default"/> — пустая форма для добавления.</summary>
    public HubStorageSettings Editing { get; private set; } = HubStorageSettings.Default;

    /// <summary>Id хранилищ, для которых пароль уже сохранён.</summary>
    public IReadOnlySet<string> PasswordSaved { get; private set; } = new HashSet<string>();

    /// <summary>
    /// Set only by OpenAsync or by GET with edit=new; when it is false the view shows no storage
    /// form.
    /// </summary>
    public bool FormOpen { get; private set; }
    /// <summary>
    /// Filled by OpenAsync through ExistsAsync; it stays false for a new storage, since OpenAsync
    /// is not called for the blank form.
    /// </summary>
    public bool EditingPasswordSaved { get; private set; }
    /// <summary>
    /// Set only by the Test and TrustCertificate handlers, which return Page() rather than a
    /// redirect, so the text is shown in that same response and is not kept afterwards.
    /// </summary>
    public string? CheckResult { get; private set; }

    /// <summary>Адреса сервера в локальной сети, по которым программы подключаются напрямую.</summary>
    public IReadOnlyList<string> LocalAddresses { get; private set; } = Array.Empty<string>();

    /// <summary>Код подключения, по которому программы опознают центр при приёме напрямую — общий для всех.
    /// Пустой, пока приём выключен или код ещё не прочитан.</summary>
    public string? ConnectionCode { get; private set; }

    /// <summary>Почему код не прочитан — уже готовое объяснение для показа вместо кода.</summary>
    public string? ConnectionCodeProblem { get; private set; }

    /// <summary>
    /// Limits only additions; an existing storage can still be edited when the list is full.
    /// </summary>
    public bool CanAdd => Settings.AdditionalStorages.Count < HubSettings.MaxAdditionalStorages;

    /// <summary>
    /// The edit query value picks the form: "new" opens a blank form, but only while CanAdd is
    /// true; any other value is looked up as a storage id. Generated ids are hex, so "new" at the
    /// limit matches nothing, and the form stays closed, as it does for a null or unknown id.
    /// </summary>
    public async Task OnGetAsync(string? edit, CancellationToken cancellationToken)
    {
        await LoadAsync(cancellationToken);
        if (edit == "new" && CanAdd)
        {
            // The blank form gets an empty secret id, and EditingPasswordSaved stays false.
            Editing = HubStorageSettings.Default with { PasswordSecretId = string.Empty };
            FormOpen = true;
        }
        else if (Find(edit) is { } storage)
        {
            await OpenAsync(storage, cancellationToken);
        }
    }

    /// <summary>
    /// An empty id means "add"; a non-empty id must match a saved storage, or the handler reports
    /// that it was deleted in the meantime. Nothing is saved on any rejected path.
    /// </summary>
    public async Task<IActionResult> OnPostSaveAsync(string? id, string name, StorageKind kind,
        string? host, int port, string? username, string? password, string? remoteRootPath, int searchDepth,
        string? thumbprint, bool trustAnyCertificate, bool usePassiveMode, string? s3Bucket, string? s3Region,
        CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);
        var existing = string.IsNullOrEmpty(id) ? null : settings.AdditionalStorages.FirstOrDefault(s => s.Id == id);
        if (!string.IsNullOrEmpty(id) && existing is null)
        {
            Say("Хранилище не найдено: его уже удалили. Обновите страницу.", "bad");
            return RedirectToPage();
        }
        // The count check applies only to new storages, because existing is null only when adding.
        if (existing is null && settings.AdditionalStorages.Count >= HubSettings.MaxAdditionalStorages)
        {
            Say("Больше 10 дополнительных хранилищ завести нельзя: " +
                "каждое обходится при каждом опросе.", "bad");
            return RedirectToPage();
        }

        // Id не меняется при правке.
        var storeId = existing?.Id ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        // The new record starts from the saved one, so fields the form does not post (those not
        // listed in the `with` block) survive an edit; a new storage starts from the defaults.
        var current = existing ?? HubStorageSettings.Default;
        // Out-of-range ports fall back by kind before PortFor is applied: port 0 or 70000 with
        // Sftp becomes 22. SearchDepth is clamped to 0..5, so 9 becomes 5 and -1 becomes 0. The
        // secret id is derived from storeId alone, so it stays the same across edits.
        var storage = (current with
        {
            Id = storeId, Name = (name ?? string.Empty).Trim(), Kind = kind,
            Host = (host ?? string.Empty).Trim(),
            Port = HubStorageSettings.PortFor(kind, port is > 0 and < 65536 ? port : DefaultPort(kind)),
            Username = (username ?? string.Empty).Trim(),
            PasswordSecretId = HubStorageSettings.PasswordSecretFor(storeId),
            RemoteRootPath = RemotePath.Normalize(remoteRootPath ?? "/"), SearchDepth = Math.Clamp(searchDepth, 0, 5),
            TrustAnyCertificate = trustAnyCertificate, UsePassiveMode = usePassiveMode,
        }).WithServerFields(thumbprint, s3Bucket, s3Region);

        // An incomplete storage is not saved; the redirect reopens the form for the existing id,
        // or as "new" when adding, with a hint for the chosen kind.
        if (!storage.IsConfigured)
        {
            Say(storage.Kind == StorageKind.S3 ? "Укажите адрес сервиса S3, бакет и ключ доступа."
                : storage.Kind == StorageKind.SmbNetworkShare ? "Укажите адрес сетевой папки."
                : "Укажите адрес и имя пользователя хранилища.", "bad");
            return RedirectToPage(new { edit = existing?.Id ?? "new" });
        }

        // An addition goes to the end of the list. An edit replaces the entry with the same id in
        // place, which keeps the order of storages.
        var storages = existing is null
            ? settings.AdditionalStorages.Append(storage).ToList()
            : settings.AdditionalStorages.Select(s => s.Id == storage.Id ? storage : s).ToList();
        // Settings are saved first, then the password. A blank password field leaves any stored
        // secret untouched, so an edit without retyping the password keeps the old one.
        await _settings.SaveAsync(settings with { AdditionalStorages = storages }, cancellationToken);
        if (!string.IsNullOrWhiteSpace(password))
        {
            await _secrets.SetAsync(storage.PasswordSecretId, password, cancellationToken);
        }

        _logger.LogInformation(existing is null ? "Добавлено хранилище отчётов «{Storage}» ({Kind} {Host})"
            : "Изменено хранилище отчётов «{Storage}» ({Kind} {Host})", storage.Title, storage.Kind, storage.Host);
        Say(existing is null
            ? $"Хранилище «{storage.Title}» добавлено: центр заберёт с него отчёты при следующем опросе."
            : $"Хранилище «{storage.Title}» сохранено.", "ok");
        // The redirect goes through OnGetAsync with edit set to the id, which reopens the saved
        // storage with its password state.
        return RedirectToPage(new { edit = storage.Id });
    }

    /// <summary>
    /// Removes the storage from the list and then deletes its password secret. A null or unknown id
    /// only shows a message.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(string? id, CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);
        var storage = settings.AdditionalStorages.FirstOrDefault(s => s.Id == id);
        if (storage is null)
        {
            Say("Хранилище не найдено: его уже удалили.", "bad");
            return RedirectToPage();
        }

        await _settings.SaveAsync(settings with
        {
            AdditionalStorages = settings.AdditionalStorages.Where(s => s.Id != id).ToList(),
        }, cancellationToken);
        await _secrets.DeleteAsync(storage.PasswordSecretId, cancellationToken);
        _logger.LogInformation("Хранилище отчётов «{Storage}» ({Host}) убрано из обхода", storage.Title, storage.Host);
        Say($"Хранилище «{storage.Title}» убрано: центр больше не забирает с него отчёты. Файлы на нём не тронуты.", "ok");
        return RedirectToPage();
    }

    /// <summary>
    /// Tests the saved settings of the storage, not unsaved form values, against the reports
    /// subfolder under its root. OpenAsync keeps the form open, so the result appears next to it.
    /// </summary>
    public async Task<IActionResult> OnPostTestAsync(string? id, CancellationToken cancellationToken)
    {
        await LoadAsync(cancellationToken);
        if (Find(id) is not { } storage)
        {
            Say("Хранилище не найдено: сначала сохраните его.", "bad");
            return RedirectToPage();
        }
        await OpenAsync(storage, cancellationToken);

        var folder = RemotePath.Combine(storage.RemoteRootPath, "reports");
        try
        {
            // `await using` disposes the provider whether or not the test throws.
            await using var provider = await _storageFactory.CreateAsync(storage.ToTarget(), cancellationToken);
            var result = await provider.TestConnectionAsync(folder, cancellationToken);
            // Each step becomes one line, such as "✓ Name: details", or "✗ Name" when the details
            // are blank.
            var steps = result.Steps.Select(s => $"{(s.Success ? "✓" : "✗")} {s.Name}"
                + (string.IsNullOrWhiteSpace(s.Details) ? string.Empty : ": " + s.Details));
            CheckResult = $"«{storage.Title}»: {result.Summary}{Environment.NewLine}{string.Join(Environment.NewLine, steps)}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Проверка хранилища «{Storage}» не прошла", storage.Title);
            CheckResult = $"«{storage.Title}»: подключиться не удалось: {HubFormat.Explain(ex)}";
        }
        return Page();
    }

    /// <summary>
    /// Получает сертификат (для SFTP — ключ) сервера хранилища и запоминает его отпечаток:
    /// дальше центр принимает только его.
    /// </summary>
    public async Task<IActionResult> OnPostTrustCertificateAsync(string? id, CancellationToken cancellationToken)
    {
        // Works only on a saved storage. Kinds without a server identity get an explanation and no
        // network call.
        await LoadAsync(cancellationToken);
        if (Find(id) is not { } storage)
        {
            Say("Хранилище не найдено: сначала сохраните его.", "bad");
            return RedirectToPage();
        }
        await OpenAsync(storage, cancellationToken);
        if (!StorageCertificateProbe.HasServerIdentity(storage.ToTarget()))
        {
            CheckResult = "Сертификат есть только у FTPS и WebDAV по https, ключ сервера — у SFTP. "
                        + "Выберите такой вид подключения и сохраните.";
            return Page();
        }

        try
        {
            // A missing secret is passed on as an empty password.
            var password = await _secrets.GetAsync(storage.PasswordSecretId, cancellationToken) ?? string.Empty;
            var probed = await StorageCertificateProbe.ProbeAsync(storage.ToTarget(), password, _logger, cancellationToken);
            if (probed is null)
            {
                CheckResult = "Сервер не предъявил сертификат. Проверьте адрес и порт.";
                return Page();
            }

            // The trusted copy is written into freshly read settings, replacing only the entry
            // with this id. If the storage was removed meanwhile, Select matches nothing and the
            // list is saved unchanged.
            var settings = await _settings.GetAsync(cancellationToken);
            var ssh = storage.Kind == StorageKind.Sftp;
            // SFTP pins the host key fingerprint. The TLS kinds pin the certificate thumbprint and
            // also clear TrustAnyCertificate, so from then on only the pinned certificate passes.
            var trusted = ssh
                ? storage with { SshHostKeyFingerprint = probed.Thumbprint }
                : storage with { TlsCertificateThumbprint = probed.Thumbprint, TrustAnyCertificate = false };
            await _settings.SaveAsync(settings with
            {
                AdditionalStorages = settings.AdditionalStorages
                    .Select(s => s.Id == storage.Id ? trusted : s).ToList(),
            }, cancellationToken);

            _logger.LogInformation(ssh ? "Ключ SSH хранилища «{Storage}» принят, отпечаток {Thumbprint}" :
                "Сертификат хранилища «{Storage}» принят, отпечаток {Thumbprint}", storage.Title, probed.Thumbprint);

            // Reloads page state so that the view shows the saved, pinned storage rather than the
            // values loaded before the probe.
            await LoadAsync(cancellationToken);
            await OpenAsync(trusted, cancellationToken);
            CheckResult = ssh
                ? string.Join(Environment.NewLine,
                    $"Ключ SSH сервера «{storage.Title}» запомнен — дальше центр подключается только к серверу с этим ключом.",
                    $"Сервер: {probed.Subject}",
                    $"Отпечаток: {probed.Thumbprint}")
                : string.Join(Environment.NewLine,
                $"Сертификат «{storage.Title}» запомнен — дальше принимается только он.",
                $"Кому выдан: {probed.Subject}",
                $"Кем выдан: {probed.Issuer}",
                $"Действует: {HubFormat.Full(probed.ValidFromUtc)} — {HubFormat.Full(probed.ValidToUtc)}",
                $"Отпечаток SHA-256: {CertificateThumbprint.ForDisplay(probed.Thumbprint)}");
            return Page();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Сертификат хранилища «{Storage}» получить не удалось", storage.Title);
            CheckResult = "Сертификат получить не удалось: " + HubFormat.Explain(ex);
            return Page();
        }
    }

    /// <summary>Смена кода подключения: программы, подключённые напрямую, держат отчёты в очереди,
    /// пока в них не введут новый код.</summary>
    public async Task<IActionResult> OnPostRenewCodeAsync(CancellationToken cancellationToken)
    {
        await _direct.RenewCodeAsync(cancellationToken);
        Say("Код подключения сменён. Введите новый код в программах, подключённых напрямую: " +
            "до этого их отчёты ждут в очереди на компьютерах и не теряются.", "warn");
        // The overload takes a page name, a handler and a fragment; null, null, "direct" returns
        // to this same page at its direct section.
        return RedirectToPage(null, null, "direct");
    }

    /// <summary>Порт приёма напрямую; 0 выключает приём. Действует после перезапуска службы.</summary>
    public async Task<IActionResult> OnPostDirectPortAsync(int directPort, CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken);
        var network = settings.Network;

        // Zero is valid here and switches reception off.
        if (directPort is < 0 or > 65535)
        {
            Say("Порт должен быть числом от 0 до 65535.", "bad");
            return RedirectToPage(null, null, "direct");
        }
        // `&&` binds tighter than `||`, so this reads "(nonzero and equal to LocalPort) or
        // (nonzero and equal to SecurePort)". For example, with LocalPort 8080, a directPort of
        // 8080 is rejected, while 0 always passes.
        if (directPort != 0 && directPort == network.LocalPort || directPort != 0 && directPort == network.SecurePort)
        {
            Say($"Порт {directPort} уже занят входом в центр — выберите другой.", "bad");
            return RedirectToPage(null, null, "direct");
        }

        // Only DirectPort changes; the old value stays in `network`, so the log line can show old
        // → new.
        await _settings.SaveAsync(settings with { Network = network with { DirectPort = directPort } }, cancellationToken);
        _logger.LogWarning("Порт приёма напрямую изменён: {Old} → {New}", network.DirectPort, directPort);
        Say((directPort == 0 ? "Приём напрямую выключен." : $"Порт приёма напрямую — {directPort}.")
            + " Перезапустите службу «MibeTro» (Настройки → Сеть), чтобы это применилось"
            + (directPort == 0 ? "." : ", и откройте порт в брандмауэре Windows, если меняли его вручную."), "warn");
        return RedirectToPage(null, null, "direct");
    }

    /// <summary>Порт по виду подключения, если ввели ерунду.</summary>
    public static int DefaultPort(StorageKind kind) => kind switch
    {
        StorageKind.Sftp => 22,
        StorageKind.WebDav or StorageKind.S3 => 443,
        StorageKind.SmbNetworkShare => 445,
        _ => 21,
    };

    /// <summary>
    /// Returns null for a null or empty id. It searches the Settings property, so it finds nothing
    /// until LoadAsync has run.
    /// </summary>
    private HubStorageSettings? Find(string? id) =>
        string.IsNullOrEmpty(id) ? null : Settings.AdditionalStorages.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Shared by GET, Test and TrustCertificate so that each of them shows the same open form with
    /// its password state.
    /// </summary>
    private async Task OpenAsync(HubStorageSettings storage, CancellationToken cancellationToken)
    {
        Editing = storage;
        FormOpen = true;
        EditingPasswordSaved = await _secrets.ExistsAsync(storage.PasswordSecretId, cancellationToken);
    }

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        Settings = await _settings.GetAsync(cancellationToken);
        // Для приёма напрямую показываются только адреса локальной сети.
        LocalAddresses = PublicAccessService.LocalAddresses()
            .Where(address => HubDirectAccess.IsLocalNetwork(IPAddress.Parse(address))).ToList();
        // The code is read only while DirectPort is above zero, so ConnectionCode stays null when
        // reception is off. A read failure other than cancellation is logged and stored as
        // ConnectionCodeProblem, so the page still renders.
        if (Settings.Network.DirectPort > 0)
        {
            try
            {
                ConnectionCode = await _direct.GetCodeAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Код подключения программ не прочитан");
                ConnectionCodeProblem = HubFormat.Explain(ex);
            }
        }

        // One ExistsAsync call per storage. Ids are compared case-sensitively, and only storages
        // whose secret exists end up in PasswordSaved.
        var saved = new HashSet<string>(StringComparer.Ordinal);
        foreach (var storage in Settings.AdditionalStorages)
        {
            if (await _secrets.ExistsAsync(storage.PasswordSecretId, cancellationToken))
            {
                saved.Add(storage.Id);
            }
        }
        PasswordSaved = saved;
    }
}
