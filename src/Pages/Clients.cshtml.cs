using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages;

/// <summary>
/// Экран «Клиенты»: выбери клиента в ленте слева — и на карточке появится
/// его календарь за месяц. Компания, о которой человек не слышал, для него не
/// существует, поэтому экран заодно и каталог: сколько раз, где, что порвалось.
///
/// Календарь здесь не обзорный ряд: обзорный сворачивает машины в одну
/// ячейку на день (на общем холсте так читаются все), а на отдельном холсте
/// выбранный клиент показывает каждую машину круглый месяц.
/// </summary>
public sealed class ClientsModel : HubPageModel
{
    private readonly HubRepository _repository;
    private readonly HubSettingsRepository _settings;
    private readonly TimeProvider _time;

    /// <summary>
    /// Сколько дней показывает мини-календарь клиента в ленте.
    /// </summary>
    public const int StripDays = 14;

    public IReadOnlyList<ClientRow> Clients { get; private set; } = Array.Empty<ClientRow>();

    /// <summary>Пороги — обзорные, применимые к клиенту целиком.</summary>
    public HubSettings Settings { get; private set; } = HubSettings.Default;

    /// <summary>Что написать в &quot;client&quot; ссылки на его карточку.</summary>
    public string CardKey { get; private set; } = string.Empty;

    /// <summary>Сколько клиентов есть без фильтра — чтобы ноль означал «их нет», а не «не нашлось».</summary>
    public int TotalCount { get; private set; }

    public IReadOnlyList<BlockedMachine> BlockedMachines { get; private set; } =
        Array.Empty<BlockedMachine>();

    /// <summary>Клиенты, чьи программы ходят на машину; ключ — имя машины в нижнем регистре.</summary>
    private ILookup<string, string> _clientsByMachine = Enumerable.Empty<string>()
        .ToLookup(x => x);

    /// <summary>Задания машин выбранного клиента, по имени машины.</summary>
    public ILookup<string, MachineJobRow> MachineJobs { get; private set; } =
        Enumerable.Empty<MachineJobRow>().ToLookup(j => j.MachineName);

    /// <summary>
    /// Мини-календарь каждого клиента списка: его сводные машины за StripDays
    /// дней. Строится тем же Build, что и обзорный ряд и выбранный клиент.
    /// </summary>
    public IReadOnlyDictionary<string, (int Count, IReadOnlyList<CalendarDay> Days)> Strips { get; private set; }
        = new Dictionary<string, (int, IReadOnlyList<CalendarDay>)>();
    /// <summary>
    /// Keys are normalized client names, or the raw name when normalization gives null. IsHot,
    /// Counts and the filters all look up this same form.
    /// </summary>
    private HashSet<string> _hot = new(StringComparer.Ordinal);

    /// <summary>
    /// Где город человека: «сегодня» полоски считается по нему, как во всём
    /// остальном центре.
    /// </summary>
    public TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;

    public ClientsModel(HubRepository repository, HubSettingsRepository settings, TimeProvider time)
    {
        _repository = repository;
        _settings = settings;
        _time = time;
    }

    public bool Favorite { get; private set; }

    public DateTimeOffset Now { get; private set; }

    public string? Filter { get; private set; }

    public ClientRow? Client { get; private set; }

    public CalendarView? Card { get; private set; }

    /// <summary>Всего клиентов; молчащих; горячих со сбоями; заблокированных; горячих.</summary>
    public (int All, int Silent, int Faulting, int Blocked, int Active) Counts { get; private set; }

    public bool IsHot(ClientRow c) => _hot.Contains(ClientKey.Normalize(c.ClientName) ?? c.ClientName);

    public (int Count, IReadOnlyList<CalendarDay> Days)? StripOf(ClientRow client) =>
        Strips.TryGetValue(ClientKey.Normalize(client.ClientName) ?? client.ClientName,
            out var strip)
            ? strip
            : null;

    /// <summary>
    /// The strips and the hot set are built only when no card opens. While a card is shown, every
    /// client reads as not hot, so the "problem" and "failed" counts and filters come out zero.
    /// </summary>
    public async Task OnGetAsync(string? filter, string? client, CancellationToken cancellationToken)
    {
        // A blank or missing filter becomes null, and the switch below then shows everyone; any
        // unknown value does the same.
        Filter = string.IsNullOrWhiteSpace(filter) ? null : filter.Trim().ToLowerInvariant();

        Settings = await _settings.GetAsync(cancellationToken);
        Now = _time.GetUtcNow();

        var all = await _repository.GetClientsAsync(cancellationToken);
        TotalCount = all.Count;

        // Block data and the machine lookup load only if some client is blocked; otherwise
        // OtherClientsOn finds nothing.
        if (all.Any(c => c.Blocked != 0))
        {
            BlockedMachines = (await _repository.GetBlockListAsync(cancellationToken)).Machines;

            var machines = await _repository.GetMachinesAsync(cancellationToken);
            // Trimmed lower-case key, the same form OtherClientsOn builds for its lookup.
            _clientsByMachine = machines
                .Where(m => !string.IsNullOrWhiteSpace(m.ClientName))
                .ToLookup(m => m.MachineName.Trim().ToLowerInvariant(), m => m.ClientName!);
        }

        if (!string.IsNullOrWhiteSpace(client))
        {
            // Matched by ClientKey.Same, not by exact text. An unknown name leaves Client null,
            // and the page falls back to the list.
            Client = all.FirstOrDefault(c => ClientKey.Same(c.ClientName, client!));

            if (Client is not null)
            {
                var all30 = await _repository.GetCalendarReportsAsync(
                    Now.AddDays(-31), cancellationToken);

                // Filtered in memory, since reports may spell the client differently from the
                // list.
                var reports = all30
                    .Where(r => ClientKey.Same(r.ClientName, Client.ClientName))
                    .ToList();

            // Месяц собирается по тому же ключу, что и ряд: отчёты уже этим ключом
            // и помечены, а у клиента, у которого отчётов сейчас нет, он был
            // бы свой и не сходился с его же клеткой в ряду.
            var key = reports.FirstOrDefault()?.ClientKey
                   ?? ClientKey.Normalize(Client.ClientName) ?? string.Empty;

            CardKey = key;
            // Checked against the same key the card posts back, so the toggle and its display
            // agree.
            Favorite = (await _repository.GetFavoriteClientsAsync(cancellationToken)).Contains(key);

            Card = OverviewCalendar.Build(
                reports,
                await _repository.GetMachineAliasesAsync(cancellationToken),
                Now, Zone, days: 30, Settings.SilenceAlarm, await _repository.GetMachineJobListsAsync(cancellationToken));

            var jobs = await _repository.GetMachineJobsAsync(key, cancellationToken);
            // Upper-cased names: lookups from the view must upper-case the machine name too,
            // unlike the lower-case key of the machine-to-client lookup.
            MachineJobs = jobs.ToLookup(j => j.MachineName.ToUpperInvariant());

            if (Client.Blocked != 0)
                BlockedMachines = (await _repository.GetBlockListAsync(cancellationToken)).Machines;
            }
        }

        if (Client is null)
        {
            // Полоску считает тот же Build, что и календарь клиента на карточке.
            var period = await _repository.GetCalendarReportsAsync(Now.AddDays(-15), cancellationToken);
            // No machine aliases are passed, so strips show raw machine names. The period starts a
            // day before the StripDays window, as the card's starts a day before its 30 days.
            var calendar = OverviewCalendar.Build(
                period, new Dictionary<(string Client, string Machine), string>(),
                Now, Zone, StripDays, Settings.SilenceAlarm,
                await _repository.GetMachineJobListsAsync(cancellationToken));

            // Машины клиента собираются под нормальное имя: в отчётах клиент
            // бывает записан по-разному, а в списке он один. Имена машин
            // не сводятся — у разных клиентов бывают машины с одним именем,
            // это разные компьютеры.
            Strips = calendar.Clients
                .GroupBy(g => ClientKey.Normalize(g.Key) ?? g.Key)
                .ToDictionary(g => g.Key, g =>
                {
                    // Machines from every spelling of the client are pooled, so Count counts them
                    // all.
                    var machines = g.SelectMany(x => x).ToList();

                    // Each day shows the worst machine state, ranked by Weight. One machine Ok and
                    // another Miss on a day gives Miss; a Bad on any machine wins over all. This
                    // relies on every machine having one day per calendar date.
                    var worstDays = calendar.Dates.Select((date, i) =>
                            machines.Select(m => m.Days[i])
                                .OrderByDescending(d => Weight(d.State)).First())
                        .ToList();

                    return (machines.Count, (IReadOnlyList<CalendarDay>)worstDays);
                });

            _hot = calendar.Clients.SelectMany(g => g)
                .Where(m => m.Hot)
                .Select(m => ClientKey.Normalize(m.ClientName) ?? m.ClientName)
                .ToHashSet(StringComparer.Ordinal);
        }

        // Counted on the unfiltered list, so the tab numbers stay the same whatever filter is
        // chosen.
        Counts = (
            all.Count,
            all.Count(IsSilent),
            all.Count(c => c.RecentFailures > 0 && _hot.Contains(ClientKey.Normalize(c.ClientName) ?? c.ClientName)),
            all.Count(c => c.Blocked != 0),
            all.Count(c => _hot.Contains(ClientKey.Normalize(c.ClientName) ?? c.ClientName)));

        Clients = Filter switch
        {
            "problem" => all.Where(c => _hot.Contains(ClientKey.Normalize(c.ClientName) ?? c.ClientName)).ToList(),
            "silent" => all.Where(IsSilent).ToList(),
            "failed" => all.Where(c => c.RecentFailures > 0 && _hot.Contains(ClientKey.Normalize(c.ClientName) ?? c.ClientName)).ToList(),
            "blocked" => all.Where(c => c.Blocked != 0).ToList(),
            _ => all
        };
    }

    public async Task<IActionResult> OnPostFavoriteAsync(string clientKey, string clientName,
        bool favorite, CancellationToken cancellationToken)
    {
        // The admin check comes before any write.
        var denied = RequireAdmin();
        if (denied is not null)
            return denied;

        await _repository.SetFavoriteClientAsync(clientKey, favorite, cancellationToken);

        Say(favorite
                ? $"«{clientName}» — в избранном на обзоре."
                : $"«{clientName}» убран из избранного.", "ok");

        // Redirects back to the same card, so a reload doesn't repeat the post.
        return RedirectToPage(new { client = clientName });
    }

    /// <summary>
    /// Удаляет клиента из центра вместе со всеми его отчётами и машинами.
    /// После удаления он исчезает только из центра: если программа пришлёт
    /// ещё один отчёт, клиент появится снова.
    /// </summary>
    public async Task<IActionResult> OnPostDeleteAsync(string clientName,
        CancellationToken cancellationToken)
    {
        var denied = RequireAdmin();
        if (denied is not null)
            return denied;

        try
        {
            // A null result means nothing was removed; a null name is sent as empty.
            if (await _repository.DeleteClientAsync(clientName ?? string.Empty, cancellationToken) is not { } removed)
            {
                Say($"Клиента «{clientName}» в центре уже нет.", "warn");
                return RedirectToPage();
            }

            Say($"Клиент «{clientName}» удалён из центра вместе с отчётами ({removed}). "
                    + "Если его программы пришлют новый отчёт, "
                    + "клиент появится снова.", "ok");
            return RedirectToPage("/Clients");
        }
        catch (InvalidOperationException ex)
        {
            // The exception message is shown as is, and the user returns to the client's card.
            Say(ex.Message, "bad");
            return RedirectToPage("/Clients", new { client = clientName });
        }
    }

    /// <summary>
    /// Higher weight means worse; states not listed weigh 0 and lose to any listed one.
    /// </summary>
    private static int Weight(DayState state) => state switch
    {
        DayState.Bad => 4,
        DayState.Silent => 3,
        DayState.Miss => 2,
        DayState.Ok => 1,
        _ => 0
    };

    /// <summary>Какие машины заблокированы именно этим клиентом.</summary>
    public IEnumerable<BlockedMachine> MachinesOf(ClientRow client) =>
        BlockedMachines.Where(m => ClientKey.Same(m.ClientName, client.ClientName));

    /// <summary>
    /// Другие клиенты, чьи программы ходят на эту машину.
    /// </summary>
    public IEnumerable<string> OtherClientsOn(BlockedMachine machine, ClientRow client) =>
        _clientsByMachine[machine.MachineName.Trim().ToLowerInvariant()]
            .Where(name => !ClientKey.Same(name, client.ClientName))
            .Distinct(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Молчал, когда обязан: последний отчёт старше порога.</summary>
    public bool IsSilent(ClientRow client)
    {
        // «Нечего раздавать» — не молчание: тишина не доказывает, что машина
        // забыла дать отчёт, если ей нечего было делать.
        if (client.Blocked != 0 || client.NoActiveJobs)
            return false;

        // A missing or unreadable last-report time never counts as silent.
        var last = HubFormat.Parse(client.LastReportUtcText);
        if (last is null)
            return false;

        // Strictly older than the threshold; a report exactly at the threshold is still not
        // silent.
        return Now - last.Value > ThresholdFor(client);
    }

    /// <summary>
    /// Порог этого клиента: у того, кто объявил свой график, он считается
    /// по этому графику; у остальных — обзорный порог центра.
    /// </summary>
    public TimeSpan ThresholdFor(ClientRow client) =>
        SilenceRule.Threshold(Settings.SilenceAlarm,
            client.ExpectedIntervalMinutes is > 0 and var minutes
                ? TimeSpan.FromMinutes(minutes)
                : null);
}
