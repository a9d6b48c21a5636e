namespace BackupManager.Hub.Services;

/// <summary>Итог применения шаблонов: созданные задания, неудачи и станции вне управления.</summary>
public sealed record TemplateApplyResult(
    IReadOnlyList<string> Created,
    IReadOnlyList<string> Failed,
    IReadOnlyList<string> Unmanaged);
