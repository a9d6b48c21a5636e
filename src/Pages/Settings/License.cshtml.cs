/*
 * Shows the license status, whether the hub issues passports, and an overview of connected
 * computers. It also handles key upload, a forced online check, and disconnecting or reconnecting
 * a computer by public key. GET reads the status and settings first. The block list is optional:
 * if loading it fails for any reason other than cancellation, the error is logged and the overview
 * is built with null. Every post redirects back with a flash message, so the result appears on the
 * next GET.
 */
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages.Settings;

public sealed class LicenseModel : HubPageModel
{
    private readonly HubLicenseService _license;
    private readonly LicenseGrantPublisher _grants;
    private readonly HubRepository _repository;
    private readonly HubSettingsRepository _settings;
    private readonly ILogger<LicenseModel> _logger;

    public ConnectedOverview Computers { get; private set; } = new(Array.Empty<ConnectedView>(), Array.Empty<ConnectedView>());

    public LicenseModel(HubLicenseService license, LicenseGrantPublisher grants, HubRepository repository, HubSettingsRepository settings, ILogger<LicenseModel> logger)
    {
        _license = license;
        _grants = grants;
        _repository = repository;
        _settings = settings;
        _logger = logger;
    }

    public HubLicenseStatus Status { get; private set; }

    /// <summary>Центр не выдаёт паспорты — страница об этом подскажет.</summary>
    public bool PassportsOff { get; private set; }

    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        Status = await _license.GetStatusAsync(cancellationToken);
        PassportsOff = !(await _settings.GetAsync(cancellationToken)).Signatures.IssuePassports;
        ClientBlockList? blockList = null;
        // Cancellation still propagates; any other failure only loses the block list, and the page
        // still renders.
        try
        {
            blockList = await _repository.GetBlockListAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Список отключённых клиентов не собран для страницы лицензии");
        }
        // Receives the block list, or null when it could not be loaded.
        Computers = await _grants.GetOverviewAsync(blockList, cancellationToken);
    }

    public async Task<IActionResult> OnPostKeyAsync(string? key, IFormFile? keyFile, CancellationToken cancellationToken)
    {
        string text;
        try
        {
            // Any InvalidDataException from choosing or reading the key is shown to the user as a
            // "bad" message and logged with the file name and size.
            text = await ChooseKeyAsync(key, keyFile, cancellationToken);
        }
        catch (InvalidDataException ex)
        {
            _logger.LogWarning("Ключ центра не прочитан из формы (файл «{File}», {Length} байт): {Reason}",
                keyFile?.FileName, keyFile?.Length, ex.Message);
            Say(ex.Message, "bad");
            return RedirectToPage();
        }
        // The chosen text goes to the license service, whose accepted flag selects the message
        // level.
        var (accepted, message) = await _license.ApplyKeyAsync(text, cancellationToken);
        Say(message, accepted ? "ok" : "bad");
        return RedirectToPage();
    }

    /// <summary>С какого боку к форме пришёл ключ. Пустое поле файла, пришедшее вместе с обычной
    /// вставкой ключа, — частая история браузеров, поэтому файл без имени и содержимого не в счёт.
    /// Слишком большой файл — ошибка.</summary>
    public static async Task<string?> ChooseKeyAsync(string? pasted, IFormFile? keyFile, CancellationToken cancellationToken)
    {
        // The && binds tighter than ||, so this reads as: no file, or a file with zero length and
        // no name. A zero-length file that has a name, such as "x.lic", goes on to be read.
        if (keyFile is null || keyFile.Length == 0 && string.IsNullOrEmpty(keyFile.FileName))
        {
            return LicenseKeyFile.Choose(pasted, null, null);
        }
        // The limit is 65,536 bytes: a 65,537-byte file throws here before any of it is opened.
        if (keyFile.Length > 65_536)
        {
            throw new InvalidDataException(
                $"Файл «{keyFile.FileName}» — {keyFile.Length} байт, а ключ DralaRex занимает меньше килобайта. " +
                "Похоже, выбран не тот файл — нужен файл .lic от DralaRex.");
        }
        // The upload stream is disposed asynchronously once the method returns.
        await using var stream = keyFile.OpenReadStream();
        var fileText = await LicenseKeyFile.ReadAsync(stream, keyFile.FileName, cancellationToken);
        // Both the pasted text and the file text are passed, together with the file name, so the
        // choice between them is made inside Choose.
        return LicenseKeyFile.Choose(pasted, fileText, keyFile.FileName);
    }

    /// <summary>Сверка с лицензионным сервером прямо сейчас — не дожидаясь очередной сверки.</summary>
    public async Task<IActionResult> OnPostOnlineAsync(CancellationToken cancellationToken)
    {
        // «Новой лицензии нет» (null) — не ошибка; принятие любого из двух видов — тоже
        // удачный конец и показывается зелёным, прочие ответы — предупреждение.
        var outcome = await _license.SyncOnlineAsync(force: true, cancellationToken);
        // Success is recognised only by an ordinal match on two message prefixes; any other
        // non-null outcome is shown as "warn".
        var accepted = outcome is not null &&
                       (outcome.StartsWith("С сайта получен", StringComparison.Ordinal) ||
                        outcome.StartsWith("Получен пробный", StringComparison.Ordinal));
        // A null outcome gets a fixed "no new keys" message at "ok" level.
        Say(outcome ?? "Новых ключей на сайте нет: лицензия та же.", outcome is null || accepted ? "ok" : "warn");
        return RedirectToPage();
    }

    /// <summary>Отключает компьютер.</summary>
    public async Task<IActionResult> OnPostDisconnectAsync(string? publicKey, CancellationToken cancellationToken)
    {
        var message = await _grants.DisconnectAsync(publicKey, cancellationToken);
        // Disconnects are logged at warning level with the acting user's name; reconnects below
        // are logged at information level.
        _logger.LogWarning("Отключение компьютера администратором {User}: {Message}", User.Identity?.Name, message);
        Say(message, "ok");
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostReconnectAsync(string? publicKey, CancellationToken cancellationToken)
    {
        var message = await _grants.ReconnectAsync(publicKey, cancellationToken);
        _logger.LogInformation("Подключение компьютера администратором {User}: {Message}", User.Identity?.Name, message);
        Say(message, "ok");
        return RedirectToPage();
    }
}
