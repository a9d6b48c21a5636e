/*
 * Signs the administrator in with an authentication cookie. GET reads the security settings to
 * prefill the login name and to flag whether a password hash exists. POST reads the settings
 * again, refuses when no hash is set, asks the throttle for a pause keyed by client address, and
 * then verifies the credentials. On success it signs in and either passes a pending recovery code
 * to its own page or redirects to the return URL.
 */
using BackupManager.Core.Abstractions;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace BackupManager.Hub.Pages;

public sealed class LoginModel(
    HubSettingsRepository settings,
    LoginThrottle throttle,
    ISecretStore secrets,
    ILogger<LoginModel> logger) : HubPageModel
{
    #region Fields

    [BindProperty]
    public string Login { get; set; } = "admin";

    [BindProperty]
    public string Password { get; set; } = string.Empty;

    [BindProperty(SupportsGet = true)]
    public string? ReturnUrl { get; set; }

    public string? Error { get; private set; }

    public bool PasswordConfigured { get; private set; } = true;

    #endregion

    #region Methods

    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        var security = await settings.GetAsync(cancellationToken);
        // A blank or whitespace hash counts as unset, which closes login entirely.
        PasswordConfigured = !string.IsNullOrWhiteSpace(security.Administration.PasswordHash);
        Login = security.Administration.Login;
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken cancellationToken)
    {
        var security = await settings.GetAsync(cancellationToken);
        PasswordConfigured = !string.IsNullOrWhiteSpace(security.Administration.PasswordHash);
        if (!PasswordConfigured)
        {
            Error = "Пароль администратора не задан, поэтому вход закрыт.";
            return Page();
        }

        // Clients with no known remote address share one fallback key, and so share one throttle
        // count.
        var address = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "неизвестный адрес";
        var pause = throttle.GetPause(address);
        if (pause > TimeSpan.Zero)
        {
            // Pauses over one minute are rounded up to minutes: 90 s gives Math.Ceiling(1.5) = 2
            // min. Exactly 60 s falls into the seconds branch as 60 s.
            Error = pause > TimeSpan.FromMinutes(1)
                ? $"Слишком много попыток. Подождите {Math.Ceiling(pause.TotalMinutes):0} мин."
                : $"Слишком много попыток. Подождите {Math.Ceiling(pause.TotalSeconds):0} с.";
            return Page();
        }

        // A failure is recorded only when verification actually runs, so requests refused during a
        // pause do not add to the count.
        if (!AdminPassword.Verify(security.Administration, Login, Password))
        {
            throttle.RegisterFailure(address);
            logger.LogWarning("Неудачная попытка входа с адреса {Address}, имя «{Login}»", address, Login);
            Error = "Имя или пароль не подходят.";
            return Page();
        }

        throttle.Reset(address);
        logger.LogInformation("Вход администратора с адреса {Address}", address);
        // The claim takes the stored login rather than the typed one.
        var identity = new ClaimsIdentity([
            new Claim(ClaimTypes.Name, security.Administration.Login)
        ], CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
        var recovery = await secrets.GetAsync(AdminRecovery.PendingSecretId, cancellationToken);
        if (!string.IsNullOrEmpty(recovery))
        {
            // The pending code is deleted first, and TempData carries it across the redirect.
            await secrets.DeleteAsync(AdminRecovery.PendingSecretId, cancellationToken);
            TempData["RecoveryCode"] = recovery;
            return RedirectToPage("/Settings/RecoveryCode", new { returnUrl = Url.IsLocalUrl(ReturnUrl) ? ReturnUrl : null });
        }

        // Only a local ReturnUrl is followed. A null or external value falls back to /Index.
        return Url.IsLocalUrl(ReturnUrl) ? Redirect(ReturnUrl!) : RedirectToPage("/Index");
    }

    #endregion

}
