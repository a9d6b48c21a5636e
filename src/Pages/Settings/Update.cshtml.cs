/*
 * Page model for the update settings page. GET reads the current hub and program update snapshots
 * for rendering, and a separate status handler returns the hub's update phase and progress as
 * JSON. Two admin-only POST handlers force an update check or start a hub install, pass the
 * outcome to Say with an "ok" or "bad" tone, then redirect back.
 */
using BackupManager.Core.Updates;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages.Settings;

[Authorize]
public sealed class UpdateModel(HubUpdates updates, ILogger<UpdateModel> logger) : HubPageModel
{
    /// <summary>
    /// Assigned only by Load, which only OnGet calls.
    /// </summary>
    public UpdateInfo Hub { get; private set; } = null!;
    public UpdateInfo Program { get; private set; } = null!;

    public void OnGet()
    {
        Load();
    }

    public IActionResult OnGetStatus()
    {
        UpdateInfo hub = updates.Hub.Current;

        return new JsonResult(new
        {
            hubVersion = hub.CurrentVersion,
            phase = hub.Phase.ToString(),
            hub.InProgress,
            downloadPercent = hub.DownloadPercent,
            status = HubFormat.UpdateStatus(hub)
        });
    }

    public async Task<IActionResult> OnPostCheckAsync(CancellationToken cancellationToken)
    {
        // A non-null result from RequireAdmin is returned as is, so the check never runs for a
        // denied user.
        if (RequireAdmin() is { } denied) return denied;

        await updates.CheckAsync(force: true, cancellationToken);

        UpdateInfo hub = updates.Hub.Current;
        // A check error is reported ahead of any available version.
        if (hub.LastCheckError is { } why)
            Say($"Сайт DralaRex не ответил как надо: {why}", "bad");
        else if (hub.AvailableVersion is { } available)
            Say($"Доступна версия {available} центра отчётов.", "ok");
        else
            Say($"Установлена последняя версия центра — {hub.CurrentVersion}.", "ok");

        return RedirectToPage();
    }

    public IActionResult OnPostInstall()
    {
        if (RequireAdmin() is { } denied) return denied;

        try
        {
            logger.LogInformation("Администратор «{User}» запустил обновление центра", User.Identity?.Name);
            // An UpdateException from StartInstall becomes a "bad" message rather than an error
            // response.
            UpdateInfo result = updates.Hub.StartInstall();
            Say(result.Message ?? "Обновление запущено.", "ok");
        }
        catch (UpdateException bad)
        {
            Say(bad.Message, "bad");
        }

        return RedirectToPage();
    }

    private void Load()
    {
        Hub = updates.Hub.Current;
        Program = updates.Program.Current;
    }
}
