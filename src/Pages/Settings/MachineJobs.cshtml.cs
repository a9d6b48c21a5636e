/*
 * Shows a computer's jobs, the available templates, its management state and the hub certificate
 * authority's thumbprint. It also handles posts that switch management, delete a job, or create a
 * job from a template. Every handler first looks the computer up again from the machine id; an
 * unknown id redirects to the templates page with a warning. On success the handlers return here
 * through Back, except creation from a template, which goes straight to the editor for the new
 * job.
 */
using BackupManager.Core.Model;
using BackupManager.Hub.Security;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages.Settings;

/// <summary>Список заданий компьютера и выбор, ведёт ли его задания центр.</summary>
[HubJobsPage]
public sealed class MachineJobsModel : HubPageModel
{
    private readonly HubJobService _service;
    private readonly HubCertificateAuthority _authority;

    public string AuthorityThumbprint { get; private set; } = string.Empty;

    public MachineJobsModel(HubJobService service, HubCertificateAuthority authority)
    {
        _service = service;
        _authority = authority;
    }

    public HubJobComputer? Computer { get; private set; }

    public MachineJobsState? State { get; private set; }

    public IReadOnlyList<BackupJob> Jobs { get; private set; } = Array.Empty<BackupJob>();

    public IReadOnlyList<BackupJob> Templates { get; private set; } = Array.Empty<BackupJob>();

    public async Task<IActionResult> OnGetAsync(string? machine, CancellationToken cancellationToken)
    {
        var computer = await _service.GetComputerAsync(machine, cancellationToken);
        if (computer is null)
        {
            Say("Такого компьютера центр не знает — возможно, его паспорт убрали. Выберите компьютер из списка.", "warn");
            return RedirectToPage("/Settings/JobTemplates");
        }
        Computer = computer;
        // A computer without a card leaves State null.
        State = computer.Card?.State;
        var authority = await _authority.GetAuthorityAsync(cancellationToken);
        // The thumbprint is computed from the authority certificate returned by the call above,
        // then formatted for display.
        AuthorityThumbprint = Core.Security.CertificateThumbprint.ForDisplay(Core.Security.CertificateThumbprint.Compute(authority));
        // Jobs are loaded only after the computer is known, because the lookup takes the computer
        // itself.
        Jobs = await _service.GetJobsAsync(computer, cancellationToken);
        Templates = await _service.GetTemplatesAsync(cancellationToken);
        return Page();
    }

    public async Task<IActionResult> OnPostManagedAsync(string machine, bool managed, CancellationToken cancellationToken)
    {
        var computer = await _service.GetComputerAsync(machine, cancellationToken);
        if (computer is null)
        {
            return Lost();
        }
        // The service composes the message; switching management off is shown at "warn" level.
        var message = await _service.SetManagedAsync(computer, managed, cancellationToken);
        Say(message, managed ? "ok" : "warn");
        return Back(computer);
    }

    public async Task<IActionResult> OnPostDeleteAsync(string machine, Guid job, CancellationToken cancellationToken)
    {
        var computer = await _service.GetComputerAsync(machine, cancellationToken);
        if (computer is null)
        {
            return Lost();
        }
        var deleted = await _service.DeleteJobAsync(computer, job, cancellationToken);
        // The wording depends on Managed: only a managed computer also loses the job at its next
        // poll. A missing job is reported at "ok" level.
        Say(deleted
            ? computer.Managed
                ? "Задание убрано: с ближайшим опросом оно уйдёт и с компьютера."
                : "Задание убрано из центра."
            : "Такого задания уже нет — обновите страницу.", "ok");
        return Back(computer);
    }

    public async Task<IActionResult> OnPostFromTemplateAsync(string machine, Guid template, CancellationToken cancellationToken)
    {
        var computer = await _service.GetComputerAsync(machine, cancellationToken);
        if (computer is null)
        {
            return Lost();
        }
        // On failure, created is null and error carries the text shown to the user.
        var (created, error) = await _service.CreateFromTemplateAsync(computer, template, cancellationToken);
        if (created is null)
        {
            Say(error!, "bad");
            return Back(computer);
        }
        Say($"Задание «{created.Name}» заведено из шаблона. Проверьте пути и расписание для этого компьютера.", "ok");
        // Route values machine and job match the editor's GET parameters, so it opens this
        // computer's copy of the job.
        return RedirectToPage("/Settings/JobEdit", new { machine = computer.MachineId, job = created.Id });
    }

    /// <summary>
    /// Returns to this page for the same computer, so the flash message appears alongside its list.
    /// </summary>
    private IActionResult Back(HubJobComputer computer)
        => RedirectToPage("/Settings/MachineJobs", new { machine = computer.MachineId });

    /// <summary>
    /// Used by the posts when the computer has disappeared since the page was loaded.
    /// </summary>
    private IActionResult Lost()
    {
        Say("Такого компьютера центр не знает — обновите страницу.", "warn");
        return RedirectToPage("/Settings/JobTemplates");
    }
}
