using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages.Settings;

/// <summary>
/// Страница, которая один раз показывает запасной код входа. Код берётся из TempData и после
/// прочтения там не остаётся. Если кода нет, страница уводит на главную.
/// </summary>
public sealed class RecoveryCodeModel : HubPageModel
{
    /// <summary>Куда идти дальше — оттуда, куда пробирались, как на входе.</summary>
    [BindProperty(SupportsGet = true)] public string? ReturnUrl { get; set; }

    /// <summary>
    /// Показанный код. The view puts this into both the field and copy button.
    /// </summary>
    public string? Code { get; private set; }

    public IActionResult OnGet()
    {
        // A missing or non-string entry yields null, and the page then redirects home. Reading it
        // here keeps the code from showing a second time.
        Code = TempData["RecoveryCode"] as string;
        return string.IsNullOrEmpty(Code) ? RedirectToPage("/Index") : Page();
    }

    /// <summary>
    /// Continue link target; stays the site root unless set here.
    /// Only a local URL is followed. Anything else goes to the site root.
    /// </summary>
    public string ContinueUrl => Url.IsLocalUrl(ReturnUrl) ? ReturnUrl! : "/";
}
