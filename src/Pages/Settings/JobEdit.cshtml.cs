using BackupManager.Core.Model;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages.Settings;

/// <summary>Редактор задания из центра. Адрес выбирает ровно одно из трёх: сохранённый
/// шаблон, новый шаблон или задание конкретного компьютера.</summary>
[HubJobsPage]
public sealed class JobEditModel : HubPageModel
{
    private readonly HubJobService _service;

    public JobEditModel(HubJobService service)
    {
        _service = service;
    }

    [BindProperty]
    public HubJobForm Form { get; set; } = new();

    /// <summary>Компьютер, чьё это задание. Null — редактируется шаблон, его не видит ничей агент.</summary>
    public HubJobComputer? Computer { get; private set; }

    /// <summary>Редактируется шаблон: его никому не отправят — он лишь основа для заведённых из него заданий.</summary>
    public bool IsTemplate => Computer is null;

    public bool IsNew { get; private set; }

    /// <summary>Пароли в форме не подставляются, но помета «пароль уже сохранён на компьютере» нужна.</summary>
    public bool StoragePasswordSaved { get; private set; }

    public bool ArchivePasswordSaved { get; private set; }

    public string? Error { get; private set; }

    /// <summary>Куда возвращает «Назад» и успешное сохранение: к заданиям своего компьютера либо к шаблонам.</summary>
    public string BackUrl => Computer is not null
        ? "/Settings/MachineJobs?machine=" + Computer.MachineId
        : "/Settings/JobTemplates";

    /// <summary>
    /// Both handlers resolve the address again before doing anything else. A missing template,
    /// machine or job returns a redirect instead of an empty form.
    /// </summary>
    public async Task<IActionResult> OnGetAsync(string? machine, Guid? job, string? template, CancellationToken cancellationToken)
    {
        var (basis, notFound) = await ResolveAsync(machine, job, template, cancellationToken);
        if (notFound is not null)
        {
            return notFound;
        }
        Form = HubJobForm.From(basis!);
        await LoadSecretsAsync(basis!, cancellationToken);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync(string? machine, Guid? job, string? template, CancellationToken cancellationToken)
    {
        var (basis, notFound) = await ResolveAsync(machine, job, template, cancellationToken);
        if (notFound is not null)
        {
            return notFound;
        }
        // Новое задание или шаблон заводится с ключом, который форма получила заранее.
        if (IsNew && Form.FormJobId is { } formJobId && formJobId != Guid.Empty)
        {
            basis = basis! with { Id = formJobId };
        }

        // Apply returns either a built job or an error. Saving happens only for a built job, and
        // the service's error then replaces the null one.
        var (built, error) = Form.Apply(basis!);
        if (built is not null)
        {
            error = Computer is null
                ? await _service.SaveTemplateAsync(built, Form.Password, Form.ArchivePassword, cancellationToken)
                : await _service.SaveJobAsync(Computer, built, Form.Password, Form.ArchivePassword, cancellationToken);
        }
        if (error is null)
        {
            // The success text depends on the target: a template, a managed computer's job, or a
            // job the centre does not yet send.
            Say(Computer is null
                ? $"Шаблон «{built!.Name}» сохранён. Задания, уже заведённые из него, не меняются."
                : Computer.Managed
                    ? $"Задание «{built!.Name}» сохранено и уйдёт на компьютер с ближайшим опросом."
                    : $"Задание «{built!.Name}» сохранено. Центр пока не ведёт задания этого компьютера — включите ведение, и задания уйдут на него.", "ok");
            return Redirect(BackUrl);
        }

        // Текст пароля в форму не возвращается, но пустые поля в отдаваемой обратно
        // странице и так означают «не менять» — поэтому рассказ о вводе пароля лишний.
        Error = string.IsNullOrEmpty(Form.Password) && string.IsNullOrEmpty(Form.ArchivePassword)
            ? error
            : error + " Введённые пароли не сохранены — введите их снова.";
        // Entered passwords are dropped before the page is shown again, so the response never
        // carries them back.
        Form.Password = null;
        Form.ArchivePassword = null;
        // The form is shown again, so the "password already saved" flags are reloaded for the same
        // basis.
        await LoadSecretsAsync(basis!, cancellationToken);
        return Page();
    }

    /// <summary>Какое задание открывают — и есть ли у него владелец. Ключ шаблона ищут в
    /// шаблонах, ключ задания — среди заданий компьютера; не найденное уводит назад с
    /// предупреждением: показывать пустую форму вместо «не найдено» — значит запутать.</summary>
    private async Task<(BackupJob? Basis, IActionResult? NotFound)> ResolveAsync(
        string? machine, Guid? job, string? template, CancellationToken cancellationToken)
    {
        // A template address takes precedence: machine and job are then ignored and Computer stays
        // null, which makes IsTemplate true.
        if (!string.IsNullOrWhiteSpace(template))
        {
            if (template == "new")
            {
                IsNew = true;
                return (HubJobForm.NewJob(), null);
            }
            if (Guid.TryParse(template, out var templateId) &&
                await _service.GetTemplateAsync(templateId, cancellationToken) is { } stored)
            {
                return (stored, null);
            }
            Say("Такого шаблона нет — его уже убрали.", "warn");
            return (null, RedirectToPage("/Settings/JobTemplates"));
        }

        // With no template given, the machine is required. An unknown machine sends the user to
        // the template list.
        var owner = await _service.GetComputerAsync(machine, cancellationToken);
        if (owner is null)
        {
            Say("Такого компьютера центр не знает — выберите компьютер из списка.", "warn");
            return (null, RedirectToPage("/Settings/JobTemplates"));
        }
        Computer = owner;
        // No job key means a new job for this machine. The client is preselected only when the
        // machine has exactly one client.
        if (!job.HasValue)
        {
            IsNew = true;
            return (HubJobForm.NewJob() with { ClientName = owner.ClientNames.Count == 1 ? owner.ClientNames[0] : null }, null);
        }
        if (await _service.GetJobAsync(owner, job.Value, cancellationToken) is { } existing)
        {
            return (existing, null);
        }
        Say("Такого задания у компьютера уже нет — его убрали.", "warn");
        // Computer was set above, so BackUrl already points to this machine's job list.
        return (null, Redirect(BackUrl));
    }

    private async Task LoadSecretsAsync(BackupJob basis, CancellationToken cancellationToken)
    {
        // New jobs and templates have no stored secrets yet, so the lookup is skipped and both
        // flags stay false.
        StoragePasswordSaved = !IsNew && await _service.HasSecretAsync(basis.Storage.PasswordSecretId, cancellationToken);
        ArchivePasswordSaved = !IsNew && await _service.HasSecretAsync(basis.ArchivePasswordSecretId, cancellationToken);
    }
}
