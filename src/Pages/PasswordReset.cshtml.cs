/*
 * Handles the administrator password-reset form. A POST first checks the per-address throttle and
 * then validates the new password and its repeat. It then requires proof of the right to reset:
 * either a one-time reset key, recognised by the "RP1." prefix, or the stored recovery code. A key
 * is checked against the center code, the current time and the trusted keys, and its nonce is
 * checked against a comma-separated list of used nonces kept in the secret store. On success one
 * settings save stores the new password with a freshly generated recovery code, the key's nonce
 * joins the used list, the throttle is cleared and the new code is shown.
 */
using BackupManager.Core.Licensing;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using BackupManager.Core.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages;

/// <summary>
/// Экран сброса пароля администратора центра. Право сбросить пароль
/// доказывается одноразовым «ключом сброса» или кодом восстановления.
/// </summary>
public sealed class PasswordResetModel(HubSettingsRepository settings, HubLicenseService license,
    ISecretStore secrets, LicenseTrust trust, LoginThrottle throttle, TimeProvider time,
    ILogger<PasswordResetModel> logger) : HubPageModel
{
    /// <summary>Секрет с номерами уже использованных ключей сброса.</summary>
    public const string UsedKeysSecretId = "hub.admin.reset.used";

    private readonly HubSettingsRepository _settings = settings;
    private readonly HubLicenseService _license = license;
    private readonly ISecretStore _secrets = secrets;
    private readonly LicenseTrust _trust = trust;
    private readonly LoginThrottle _throttle = throttle;
    private readonly TimeProvider _time = time;
    private readonly ILogger<PasswordResetModel> _logger = logger;

    [BindProperty] public string Login { get; set; } = "admin";
    [BindProperty] public string Password { get; set; } = string.Empty;
    [BindProperty] public string Repeat { get; set; } = string.Empty;
    [BindProperty] public string Code { get; set; } = string.Empty;

    public string? Error { get; private set; }
    /// <summary>
    /// Set only after a successful reset so the page can show the replacement recovery code;
    /// otherwise it stays null.
    /// </summary>
    public string? NewRecoveryCode { get; private set; }
    public string CenterCode { get; private set; } = string.Empty;

    public async Task OnGetAsync(CancellationToken cancellationToken)
        => CenterCode = (await _license.GetStatusAsync(cancellationToken)).CenterCode;

    public async Task<IActionResult> OnPostAsync(CancellationToken cancellationToken)
    {
        // Refreshed on POST so every returned page shows it, and because it is the only center
        // code a reset key is checked against.
        CenterCode = (await _license.GetStatusAsync(cancellationToken)).CenterCode;

        var address = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "неизвестный адрес";
        // Throttling is keyed by the remote address string, so requests without a known address
        // all share the one fallback key.
        var pause = _throttle.GetPause(address);
        if (pause > TimeSpan.Zero)
        {
            // Rounding up means a 90-second pause shows as 2 min and any pause under a minute
            // shows as 1 rather than 0.
            Error = $"Слишком много попыток. Подождите {Math.Ceiling(pause.TotalMinutes):0} мин.";
            return Page();
        }

        // Trimming applies only to this length check, so "  abcdefg  " is rejected with 7
        // characters; the untrimmed value is what gets compared and stored.
        if ((Password ?? string.Empty).Trim().Length < 8)
        {
            Error = "Новый пароль должен быть не короче 8 знаков.";
            return Page();
        }

        if (!string.Equals(Password, Repeat, StringComparison.Ordinal))
        {
            Error = "Новый пароль и повтор не совпадают.";
            return Page();
        }

        var settings = await _settings.GetAsync(cancellationToken);
        // An empty field is bound as null.
        var trimmed = (Code ?? string.Empty).Trim();

        // usedNonce is set only on the key path, so a nonce is recorded only when a reset key was
        // used.
        string? how = null, usedNonce = null, problem = null;
        PasswordResetKey? key = null;
        // The prefix match ignores case, so "rp1." also takes the key path; any other text,
        // including empty input, is tried as a recovery code.
        if (trimmed.StartsWith("RP1.", StringComparison.OrdinalIgnoreCase))
        {
            problem = PasswordResetKey.Check(trimmed, [CenterCode], _time.GetUtcNow(), _trust.Keys, out key);
            var used = (await _secrets.GetAsync(UsedKeysSecretId, cancellationToken) ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries);
            // Only reached with key set when Check returned no problem, so the nonce lookup runs
            // only for otherwise valid keys.
            if (problem is null && used.Contains(key!.Nonce, StringComparer.Ordinal))
                problem = "этот ключ сброса уже использован — попросите в DralaRex новый";

            // A bad key and a reused key both count as a throttled failure.
            if (problem is not null)
            {
                _throttle.RegisterFailure(address);
                _logger.LogWarning("Сброс пароля центра с адреса {Address} отклонён: {Problem}",
                    address, problem);
                Error = $"Ключ сброса не принят: {problem}.";
                return Page();
            }

            how = "ключ сброса DralaRex";
            usedNonce = key!.Nonce;
        }
        else if (AdminRecovery.VerifyRecoveryCode(settings.Administration, trimmed))
        {
            how = "код восстановления";
        }
        else
        {
            _throttle.RegisterFailure(address);
            _logger.LogWarning("Сброс пароля центра с адреса {Address} отклонён: код восстановления не подошёл", address);
            Error = "Код восстановления не подходит.";
            return Page();
        }

        // The reset value gets the new recovery code before the single save, so every successful
        // reset replaces the old recovery code, including key-based ones.
        var reset = AdminRecovery.Reset(settings.Administration, Login, Password);
        var newCode = AdminRecovery.NewCode();
        await _settings.SaveAsync(settings with { Administration = AdminRecovery.WithRecoveryCode(reset, newCode) }, cancellationToken);

        if (usedNonce is not null)
        {
            var used = (await _secrets.GetAsync(UsedKeysSecretId, cancellationToken) ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries);
            // TakeLast(50) keeps the 50 most recent nonces; with 50 already stored, adding one
            // drops the oldest.
            await _secrets.SetAsync(UsedKeysSecretId,
                string.Join(',', used.Append(usedNonce).TakeLast(50)), cancellationToken);
        }

        _throttle.Reset(address);
        _logger.LogWarning("Пароль администратора центра сброшен ({How}) с адреса {Address}, логин «{Login}»",
            how, address, reset.Login);
        NewRecoveryCode = newCode;
        // Cleared so the returned page does not echo the password or the code back into the form.
        Password = Repeat = Code = string.Empty;
        return Page();
    }
}
