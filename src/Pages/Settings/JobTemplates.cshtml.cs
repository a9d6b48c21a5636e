/*
 * Lists the hub's computers and job templates, and handles two posts: applying one template to a
 * set of checked machines, and deleting a template. Apply passes the template id and the machine
 * ids to the job service. It then folds the three result lists (created, unmanaged, failed) into
 * one message, whose level is set by the worst outcome. Each post ends with a redirect back to
 * this page, so the message appears on the following GET.
 */
using BackupManager.Core.Model;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages.Settings;

/// <summary>Шаблоны заданий центра: основа для заведения задания на компьютере из списка.</summary>
[HubJobsPage]
public sealed class JobTemplatesModel : HubPageModel
{
    private readonly HubJobService _service;

    public JobTemplatesModel(HubJobService service)
    {
        _service = service;
    }

    public IReadOnlyList<HubJobComputer> Computers { get; private set; } = Array.Empty<HubJobComputer>();

    public IReadOnlyList<BackupJob> Templates { get; private set; } = Array.Empty<BackupJob>();

    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        // Computers and templates are loaded one after the other; the page needs both for the
        // apply form.
        Computers = await _service.GetComputersAsync(cancellationToken);
        Templates = await _service.GetTemplatesAsync(cancellationToken);
    }

    /// <summary>Заводит задание из шаблона на выбранных компьютерах — копии независимы.</summary>
    public async Task<IActionResult> OnPostApplyAsync(Guid template, List<string>? machines, CancellationToken cancellationToken)
    {
        // An empty selection stops here, so the service is never called with no machines.
        if (machines is null || machines.Count == 0)
        {
            Say("Отметьте компьютеры, которым завести задание из шаблона.", "warn");
            return RedirectToPage();
        }
        var result = await _service.ApplyTemplateAsync(template, machines, cancellationToken);
        var parts = new List<string>();
        // Each non-empty list adds one sentence, and they are joined with spaces; created and
        // unmanaged names are joined with commas, failures with semicolons.
        if (result.Created.Count > 0)
        {
            parts.Add("Задание заведено: " + string.Join(", ", result.Created) + ".");
        }
        if (result.Unmanaged.Count > 0)
        {
            parts.Add($"Центр пока не ведёт задания компьютеров {string.Join(", ", result.Unmanaged)} — включите «Вести задания этой машины из центра» " +
                      "на странице компьютера, и задание уйдёт на него.");
        }
        if (result.Failed.Count > 0)
        {
            parts.Add("Не заведено: " + string.Join("; ", result.Failed) + ".");
        }
        // Failed outranks unmanaged: with 2 created, 1 unmanaged and 0 failed the level is "warn",
        // and any failure makes it "bad".
        Say(string.Join(" ", parts), result.Failed.Count > 0 ? "bad" : result.Unmanaged.Count > 0 ? "warn" : "ok");
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostDeleteAsync(Guid template, CancellationToken cancellationToken)
    {
        var deleted = await _service.DeleteTemplateAsync(template, cancellationToken);
        // A template that is already gone is also reported at "ok" level.
        Say(deleted ? "Шаблон убран. Задания, уже заведённые из него, остаются у компьютеров." : "Такого шаблона нет — его уже убрали.", "ok");
        return RedirectToPage();
    }
}
