using BackupManager.Core.Licensing;

namespace BackupManager.Hub.Services;

/// <summary>Лицензия центра, как её видит кабинет.</summary>
public sealed record HubLicenseStatus
{
    /// <summary>Итог проверки лицензии.</summary>
    public required LicenseStanding Standing { get; init; }

    /// <summary>Код центра в кратком виде.</summary>
    public required string CenterCode { get; init; }

    /// <summary>Вид кода центра.</summary>
    public HardwareCodeKind CenterCodeKind { get; init; }

    /// <summary>Полный вид кода центра.</summary>
    public string? CenterHardware { get; init; }

    /// <summary>Содержимое лицензии.</summary>
    public LicenseData? License { get; init; }

    /// <summary>Лицензия для показа.</summary>
    public string? LicenseKey { get; init; }

    /// <summary>Причина отказа строкой.</summary>
    public string? Problem { get; init; }

    /// <summary>Заголовок блока лицензии.</summary>
    public required string Headline { get; init; }

    /// <summary>Совет по сказанному в заголовке.</summary>
    public string? Advice { get; init; }

    /// <summary>Момент проверки.</summary>
    public required DateTimeOffset Now { get; init; }

    /// <summary>Сообщение последней сверки с сервисом лицензий.</summary>
    public string? OnlineMessage { get; init; }

    /// <summary>Страница подтверждения триала.</summary>
    public string? TrialConfirmUrl { get; init; }

    /// <summary>Можно ли принимать отчёты: лицензия позволяет работать.</summary>
    public bool CanCollect => Standing.CanWork;

    /// <summary>Может ли центр выдавать коды станциям: рабочая коммерческая лицензия с ключом.</summary>
    public bool CanIssueGrants => Standing.CanWork && Standing.Entitlement is { Source: LicenseSource.Commercial } && LicenseKey is not null;

    /// <summary>Блок лицензии требует внимания: лицензия не действует или есть проблема.</summary>
    public bool NeedsAttention => Standing.State != LicenseState.Valid || Problem is not null;
}
