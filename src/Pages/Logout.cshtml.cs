using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BackupManager.Hub.Pages;

/// <summary>Выход администратора.</summary>
public sealed class LogoutModel : PageModel
{
    /// <summary>Возвращает на главную страницу.</summary>
    public IActionResult OnGet()
    {
        // GET never signs out; only the POST handler ends the session.
        return RedirectToPage("/Index");
    }

    /// <summary>Завершает сеанс и возвращает на главную страницу.</summary>
    public async Task<IActionResult> OnPostAsync()
    {
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return RedirectToPage("/Index");
    }
}
