/*
 * Serves the reports page. The GET handler turns query-string filters into a ReportQuery and loads
 * matching reports, client names and a machine list labelled with aliases. It also counts failures
 * among the loaded reports. The POST handler lets an administrator delete one report and redirects
 * back to a reports address.
 */
using BackupManager.Core.Naming;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages;

/// <summary>Полная база отчётов клиентов: поиск, фильтры, удаление отчёта.</summary>
public sealed class ReportsModel(HubRepository repository, HubSettingsRepository settings, TimeProvider time,
    ILogger<ReportsModel>? logger = null) : HubPageModel
{
    /// <summary>
    /// Caps the rows fetched, so FailureCount counts failures only within this capped set.
    /// </summary>
    private const int Limit = 300;

    private readonly HubRepository _repository = repository;
    private readonly HubSettingsRepository _settings = settings;
    private readonly TimeProvider _time = time;
    private readonly ILogger<ReportsModel>? _logger = logger;

    /// <summary>Отчёты, прошедшие фильтр (до <see cref="Limit"/> штук).</summary>
    public IReadOnlyList<ReportDetailRow> Reports { get; private set; } = [];

    public IReadOnlyList<string> Clients { get; private set; } = [];

    /// <summary>Машины для фильтра: имя и подпись, в которой перед именем
    /// стоит псевдоним машины, если он задан для выбранного клиента.</summary>
    public IReadOnlyList<(string Value, string Label)> Machines { get; private set; } = [];

    public HubSettings Settings { get; private set; } = HubSettings.Default;
    public DateTimeOffset Now { get; private set; }

    public string Result { get; private set; } = "all";
    public string? Client { get; private set; }
    public string? Machine { get; private set; }
    public string? Job { get; private set; }
    public string? Query { get; private set; }
    public int Days { get; private set; }

    public int FailureCount { get; private set; }
    /// <summary>
    /// Days of 0 counts as unfiltered, and "all" is the unfiltered result value.
    /// </summary>
    public bool Filtered => Client is not null || Machine is not null || Job is not null
        || Query is not null || Result != "all" || Days > 0;

    /// <summary>
    /// Kept in TempData so the message survives the redirect after a delete.
    /// </summary>
    [TempData] public string? Notice { get; set; }

    public async Task OnGetAsync(string? q, string? client, string? machine, string? job,
        string? result, bool errors, int days, CancellationToken cancellationToken)
    {
        // Blank values become null so Filtered treats them as unset; other values are trimmed.
        Query = string.IsNullOrWhiteSpace(q) ? null : q.Trim();
        Client = string.IsNullOrWhiteSpace(client) ? null : client.Trim();
        Machine = string.IsNullOrWhiteSpace(machine) ? null : machine.Trim();
        Job = string.IsNullOrWhiteSpace(job) ? null : job.Trim();
        // Unrecognised result values fall back: result "warn" with errors true stays "warn", while
        // result "x" with errors true becomes "fail".
        Result = result is "ok" or "fail" or "warn" ? result : errors ? "fail" : "all";
        // Keeps the window within 0 to 365, so -5 becomes 0 and 1000 becomes 365.
        Days = Math.Clamp(days, 0, 365);

        Settings = await _settings.GetAsync(cancellationToken);
        Now = _time.GetUtcNow();
        Reports = await _repository.GetReportsAsync(new ReportQuery
        {
            ClientName = Client, MachineName = Machine, JobName = Job, Text = Query,
            Result = Result switch
            {
                "ok" => ReportResult.Success,
                "fail" => ReportResult.Failure,
                "warn" => ReportResult.Warning,
                _ => ReportResult.Any,
            },
            Days = Days, Limit = Limit,
        }, cancellationToken);
        Clients = await _repository.GetClientNamesAsync(cancellationToken);
        var aliases = await _repository.GetMachineAliasesAsync(cancellationToken);
        // Aliases are keyed by normalized client key and upper-cased machine name; with alias
        // "Office" for "PC-01" the label is "Office (PC-01)", while the value stays the raw name.
        var clientKey = ClientKey.Normalize(Client);
        Machines = (await _repository.GetReportMachinesAsync(Client, cancellationToken)).Select(name =>
            (name, clientKey is not null && aliases.TryGetValue((clientKey, name.ToUpperInvariant()), out var alias)
                ? $"{alias} ({name})" : name)).ToList();
        // A report counts as a failure when the first item of HubFormat.Status is "bad".
        FailureCount = Reports.Count(r => HubFormat.Status(r.Kind, r.Status).Item1 == "bad");
    }

    /// <summary>Удаляет отчёт из центра; сами копии и файлы на хранилище
    /// не затрагиваются.</summary>
    public async Task<IActionResult> OnPostDeleteAsync(string? reportId, string? back,
        CancellationToken cancellationToken)
    {
        // A non-null result from RequireAdmin is returned as is, and nothing is deleted.
        if (RequireAdmin() is { } denied) return denied;

        // removed is false when no such report exists; the current time is passed along with the
        // id.
        var removed = await _repository.DeleteReportAsync(reportId!, _time.GetUtcNow(), cancellationToken);
        _logger?.LogInformation("Отчёт {ReportId} удалён из центра пользователем {User}: {Result}",
            reportId, User.Identity?.Name ?? "?", removed ? "удалён" : "не найден");
        Notice = removed
            ? "Отчёт удалён из центра. Сами копии и файлы на хранилище не тронуты."
            : "Этот отчёт уже удалён.";
        // back is kept only when it is non-empty and starts with "/Reports", so
        // "/Reports?client=A" is kept and "/Settings" becomes "/Reports".
        return LocalRedirect(back is { Length: > 0 } b && b.StartsWith("/Reports", StringComparison.Ordinal) ? b : "/Reports");
    }
}
