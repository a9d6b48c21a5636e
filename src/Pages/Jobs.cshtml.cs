/*
 * Loads the configured job rows from the repository and records the current UTC time from the
 * injected time provider, so the page can judge schedules against one fixed moment.
 */
using BackupManager.Hub.Data;
using BackupManager.Hub.Web;

namespace BackupManager.Hub.Pages;

/// <summary>Страница заданий и расписаний.</summary>
public sealed class JobsModel(HubRepository repository, TimeProvider time) : HubPageModel
{
    /// <summary>Настроенные задания.</summary>
    public IReadOnlyList<JobRow> Jobs { get; private set; } = [];

    /// <summary>Текущее время.</summary>
    public DateTimeOffset Now { get; private set; }

    /// <summary>Загружает страницу.</summary>
    /// <param name="cancellationToken">Сигнал отмены.</param>
    public async Task OnGetAsync(CancellationToken cancellationToken)
    {
        Jobs = await repository.GetJobsAsync(cancellationToken);
        // The time is read after the jobs load, so every row is compared with the same moment.
        Now = time.GetUtcNow();
    }
}
