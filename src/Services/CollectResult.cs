namespace BackupManager.Hub.Services;

/// <summary>Итог одного круга забора отчётов.</summary>
/// <param name="Accepted">Сколько новых отчётов принято.</param>
/// <param name="Rejected">Сколько файлов отложено неразобранными.</param>
/// <param name="Problem">Почему ничего не забиралось (лицензия, не настроено хранилище), или null.</param>
public sealed record CollectResult(int Accepted, int Rejected, string? Problem = null)
{
    /// <summary>Папки и хранилища, которые в этот круг не разобраны, с причиной.</summary>
    public IReadOnlyList<string> FailedFolders { get; init; } = [];
}
