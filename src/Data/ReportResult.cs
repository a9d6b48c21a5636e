namespace BackupManager.Hub.Data;

/// <summary>
/// Отбор отчётов по итогу. Числа входят в SQL <see cref="HubRepository.GetReportsAsync(ReportQuery, CancellationToken)"/>:
/// 0 — все, 1 — успешные, 2 — сбои и прерванные, 3 — с предупреждениями.
/// </summary>
public enum ReportResult
{
    All = 0,
    Success = 1,
    Failed = 2,
    Warning = 3,

    /// <summary>Имя для страницы отчётов.</summary>
    Any = All,

    /// <summary>Имя для страницы отчётов.</summary>
    Failure = Failed,
}
