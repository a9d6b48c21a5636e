using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace BackupManager.Hub.Web;

/// <summary>
/// Общие соглашения страниц центра: всё требует входа, кроме страницы входа, сброса пароля и ошибки.
/// </summary>
public static class HubPageConventions
{
    public static void Apply(RazorPagesOptions options)
    {
        // Всё в «Страницы» требует входа; исключения перечислены явно.
        options.Conventions.AuthorizeFolder("/");
        // AuthorizeFolder("/") covers every page, sign-in included. Without these exceptions the
        // login page would itself require sign-in.
        options.Conventions.AllowAnonymousToPage("/Login");
        options.Conventions.AllowAnonymousToPage("/PasswordReset");
        options.Conventions.AllowAnonymousToPage("/Error");
    }
}

/// <summary>
/// Общая часть страниц центра: кто вошёл и уведомления после перенаправления.
/// </summary>
public abstract class HubPageModel : PageModel
{
    /// <summary>Вход есть — правка разрешена.</summary>
    public bool IsAdmin => User.Identity?.IsAuthenticated == true;

    /// <summary>Текст-уведомление, выжившее одно перенаправление после Post/Redirect/Get.</summary>
    [TempData] public string? Message { get; set; }

    /// <summary>Вид уведомления: ok, warn или bad.</summary>
    [TempData] public string? MessageKind { get; set; }

    protected void Say(string text, string kind = "ok")
    {
        Message = text;
        MessageKind = kind;
    }

    /// <summary>
    /// Returns null when signed in, so callers continue only on null. returnUrl carries the path
    /// without the query string.
    /// </summary>
    protected IActionResult? RequireAdmin()
        => IsAdmin ? null : RedirectToPage("/Login", new { returnUrl = Request.Path.Value });
}
