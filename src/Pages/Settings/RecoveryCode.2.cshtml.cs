using System.Security.Cryptography;
using BackupManager.Application;
using BackupManager.Infrastructure;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.WebUtilities;

namespace BackupManager.Hub.Pages.Settings;

public sealed class RecoveryCodeModel : PageModel
{
    /// <summary>
    /// The view puts this into both the field and copy button.
    /// </summary>
    public string Code { get; private init; } = "";
    /// <summary>
    /// Continue link target; stays the site root unless set here.
    /// </summary>
    public string ContinueUrl { get; private init; } = "/";
}
