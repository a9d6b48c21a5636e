namespace BackupManager.Hub.Notifications;

/// <summary>Названия видов событий машины и их подписи в уведомлениях.</summary>
public static class HubEvents
{
    /// <summary>Все виды событий, которые уведомление может перечислить.</summary>
    public static readonly IReadOnlyList<HubEvent> All =
        [HubEvent.Failure, HubEvent.Success, HubEvent.Silence, HubEvent.License, HubEvent.Service];

    /// <summary>Код вида события.</summary>
    public static string Code(HubEvent value) => value switch
    {
        HubEvent.Success => "success",
        HubEvent.Failure => "failure",
        HubEvent.Silence => "silence",
        HubEvent.License => "license",
        HubEvent.Service => "service",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Неизвестный вид события.")
    };

    /// <summary>Подпись вида события в строке уведомления.</summary>
    public static string Title(HubEvent value) => value switch
    {
        HubEvent.Success => "успешные копии",
        HubEvent.Failure => "сбои и предупреждения",
        HubEvent.Silence => "молчание клиентов",
        HubEvent.License => "лицензия центра",
        HubEvent.Service => "служебные сообщения",
        _ => value.ToString(),
    };

    /// <summary>Читает перечень видов из строки через запятую (пробелы вокруг
    /// пропускаются). Неизвестное название отбрасывается.</summary>
    public static IReadOnlySet<HubEvent> Parse(string? csv)
    {
        var result = new HashSet<HubEvent>();
        // Comma, semicolon and space all separate codes, and case is ignored. For example,
        // "Failure; silence,bogus" gives {Failure, Silence}. Repeated codes collapse in the set,
        // and null or empty input gives an empty set.
        foreach (var part in (csv ?? string.Empty).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        foreach (var known in All)
            if (string.Equals(Code(known), part.Trim(), StringComparison.OrdinalIgnoreCase))
                result.Add(known);
        return result;
    }

    /// <summary>Собирает перечень видов из набора. Набор из всех видов и пустой
    /// набор хранятся одинаково пустой строкой.</summary>
    public static string ToCsv(IEnumerable<HubEvent> values)
    {
        // Materialising the list means values is enumerated only once. Distinct drops repeats
        // before the count check.
        var list = values.Distinct().ToList();
        // Output order follows All, not the input, so {Silence, Failure} becomes
        // "failure,silence". A full set is stored as "", which Wants reads as every kind.
        return list.Count == 0 || All.All(list.Contains)
            ? string.Empty
            : string.Join(",", All.Where(list.Contains).Select(Code));
    }

    /// <summary>Попадает ли вид события в перечень. Пустой перечень означает «все виды».</summary>
    public static bool Wants(string? eventsCsv, HubEvent value)
        => string.IsNullOrWhiteSpace(eventsCsv) || Parse(eventsCsv).Contains(value);
}
