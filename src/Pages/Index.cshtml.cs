using BackupManager.Core.Naming;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages;

/// <summary>
/// Главная страница центра. Сводка и «скелет» вида загружаются при открытии страницы;
/// тяжёлые списки догружаются отдельными запросами, когда их разворачивают или ищут:
/// так страница открывается мгновенно даже при сотне компьютеров.
/// </summary>
public sealed class IndexModel(HubRepository repository, HubSettingsRepository settings,
    ReportCollector collector, TimeProvider timeProvider,
    ILogger<IndexModel> logger) : HubPageModel
{
    /// <summary>Сколько дней показывает календарь.</summary>
    public const int CalendarDays = 30;

    /// <summary>
    /// Cookie с последним выбранным видом. У админки нет учётных записей, поэтому вид
    /// помнится прямо в браузере: бухгалтерша не переключает его на каждом входе,
    /// а ссылка <c>/</c> по-прежнему открывает понятную страницу по умолчанию.
    /// </summary>
    public const string ViewCookie = "hub.overview";

    /// <summary>Лента по группам привычного компьютера: страница открывается мгновенно.</summary>
    public const string DigestView = "digest";

    /// <summary>Календарь: слои раскладываются по календарным дням.</summary>
    public const string CalendarViewName = "calendar";

    /// <summary>
    /// An empty calendar keeps Calendar non-null for handlers and the template until
    /// LoadCalendarAsync replaces it.
    /// </summary>
    public CalendarView Calendar { get; private set; } = OverviewCalendar.Build(
        [], new Dictionary<(string ClientKey, string MachineName), string>(),
        DateTimeOffset.UnixEpoch, TimeZoneInfo.Utc, CalendarDays, HubSettings.Default.SilenceAlarm);

    public HubSummary Summary { get; private set; } = new();

    public DigestView Digest { get; private set; } = new()
    {
        Items = [], Storages = [], Favorites = [],
    };

    /// <summary>Кого оттеняют как нетронутых: жёсткое правило из настроек центра.</summary>
    public HubSettings Settings { get; private set; } = HubSettings.Default;

    /// <summary>Как сейчас показывается обзор: лента или календарь.</summary>
    public string View { get; private set; } = DigestView;

    /// <summary>Свёрнуты ли у календаря клиенты без проблем.</summary>
    public bool OnlyProblems { get; private set; } = true;

    /// <summary>Момент обращения страницы: им помечается «давно не было отчёта».</summary>
    public DateTimeOffset Now { get; private set; }

    /// <summary>Куда писать колонки и часы. Часовой пояс оператора.</summary>
    public TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Local;

    /// <summary>
    /// Хранилище настроено: центр уже умеет отслеживать тишину и нетронутых клиентов.
    /// Пока не настроено, страница говорит вместо об этом простыми словами, а не шлёт
    /// оператора в окно «Общее» открывать файл <c>center-settings.json</c>: это страницу
    /// и открывает.
    /// </summary>
    public bool StorageConfigured => Settings.ReceivesReports;

    /// <summary>Показывается не лента, а календарь — чтобы шаблон не растаскивал эти ветвления.</summary>
    public bool ShowCalendar => View == CalendarViewName;

    /// <summary>Текущий фрагмент календаря: первые строки вместе с остатком.</summary>
    public CalendarRowsPage? CalendarRows { get; private set; }

    /// <summary>Поиск по календарю, или <c>null</c>, если поиска нет.</summary>
    public string? Query { get; private set; }

    /// <summary>Сколько всего клиентов в календаре и сколько из них с проблемами.</summary>
    public (int Clients, int Problems) ClientCounts { get; private set; }

    /// <param name="view">Вид страницы: <c>digest</c> — лента по группам привычного компьютера,
    /// <c>calendar</c> — календарь. Выбор помнится в cookie: ссылка на голую страницу
    /// вернёт тот вид, которым пользовались в прошлый раз.</param>
    /// <param name="problems">В календаре — показывать только клиентов с проблемами (по умолчанию да).</param>
    /// <param name="q">Чем ищут клиента, компьютер или задание в календаре.</param>
    public async Task OnGetAsync(string? view, bool problems = true, string? q = null,
        CancellationToken cancellationToken = default)
    {
        // ChooseView may append a cookie, so it must run before anything starts writing the
        // response.
        View = ChooseView(view);

        // The digest needs the summary, storages and favourites, so it takes the full load. The
        // calendar path loads only the calendar.
        if (!ShowCalendar)
        {
            await LoadAsync(cancellationToken);
            return;
        }

        // Календарю сводка и лента не нужны: грузится только он сам.
        await LoadCalendarAsync(cancellationToken);

        OnlyProblems = problems;
        Query = string.IsNullOrWhiteSpace(q) ? null : q.Trim();
        // Only the first page is rendered here, starting at row 0. Later rows come from
        // OnGetCalendarRowsAsync with a skip, and that request must pass the same problems and
        // query values.
        CalendarRows = CalendarClients.Page(Calendar, 0, OnlyProblems, Query, Zone, Now);

        // The totals are counted over the whole calendar, ignoring the query and the problems
        // switch. The header numbers therefore stay the same while the operator searches or
        // toggles.
        var everything = CalendarClients.Build(Calendar, null);
        ClientCounts = (everything.Count, everything.Count(row => row.Problem));
    }

    /// <summary>
    /// Остаток календаря под текущим поиском и переключателем «только с проблемами».
    /// </summary>
    public async Task<IActionResult> OnGetCalendarRowsAsync(int skip,
        bool problems = true, string? q = null, CancellationToken cancellationToken = default)
    {
        // Each page request reloads the calendar with a fresh Now. If reports arrive between
        // requests, later pages are cut from newer data than the first one.
        await LoadCalendarAsync(cancellationToken);
        return Partial("_CalendarRows",
            CalendarClients.Page(Calendar, skip, problems, q, Zone, Now));
    }

    /// <summary>
    /// Какой вид открывать. Явный выбор запоминается, без него — то, которым пользовались
    /// прошлый раз, а если такого не было — лента.
    /// </summary>
    private string ChooseView(string? requested)
    {
        // Only the two known view names are stored. Any other value falls through to the cookie
        // and is never written, so a stray query string cannot change the remembered view.
        if (requested is DigestView or CalendarViewName)
        {
            // Expires is taken from timeProvider, so the one-year lifetime follows the same clock
            // as the rest of the page.
            Response.Cookies.Append(ViewCookie, requested, new CookieOptions
            {
                Expires = timeProvider.GetUtcNow().AddYears(1),
                HttpOnly = true,

                // Без согласия на cookie ссылка на голую страницу каждый раз открывала бы ленту.
                IsEssential = true,

                SameSite = SameSiteMode.Lax,

                Secure = Request.IsHttps,
                Path = "/",
            });

            return requested;
        }

        // Only the calendar value is honoured. A missing or unknown cookie value gives the digest.
        return Request.Cookies[ViewCookie] == CalendarViewName
            ? CalendarViewName
            : DigestView;
    }

    /// <summary>
    /// Что у одного компьютера — уже раскрытой частью ленты: у клиента таких компьютеров
    /// может быть несколько, и каждый открывается сам по себе.
    /// </summary>
    public async Task<IActionResult> OnGetMachineAsync(string clientKey, string machine,
        string? from, CancellationToken cancellationToken)
    {
        await LoadAsync(cancellationToken);

        // The client key is compared exactly and the machine name case-insensitively. The calendar
        // row is required, but the digest entry is optional and may be passed on as null.
        var row = Calendar.Clients.SelectMany(group => group).FirstOrDefault(row =>
            row.ClientKey == clientKey
            && string.Equals(row.MachineName, machine, StringComparison.OrdinalIgnoreCase));

        if (row is null)
        {
            return NotFound($"Компьютера «{machine}» клиента «{clientKey}» в центре нет — обновите страницу.");
        }

        var digest = Digest.Items.SelectMany(item => item.Machines).FirstOrDefault(m => m.Machine.ClientKey == clientKey
            && string.Equals(m.Machine.MachineName, machine, StringComparison.OrdinalIgnoreCase));

        return Partial("_DigestMachine", new DigestMachinePanel(row, digest, from, Zone, Now));
    }

    /// <summary>Одна группа ленты целиком.</summary>
    public async Task<IActionResult> OnGetGroupAsync(string key,
        CancellationToken cancellationToken)
    {
        await LoadAsync(cancellationToken);

        var item = Digest.Items.FirstOrDefault(i => i.Key == key);
        return item is null
            ? NotFound("Этой группы уже нет: проблемы решились или пришли новые отчёты — обновите страницу.")
            : Partial("_DigestGroup", new DigestGroupPanel(item, Zone, Now));
    }

    /// <summary>Полоса одного хранилища.</summary>
    public async Task<IActionResult> OnGetStorageAsync(string key,
        CancellationToken cancellationToken)
    {
        await LoadAsync(cancellationToken);

        var storage = Digest.Storages.FirstOrDefault(s => s.Key == key);
        return storage is null
            ? NotFound($"Хранилища «{key}» в отчётах нет — обновите страницу.")
            : Partial("_DigestStorage", new DigestStoragePanel(storage, Zone, Now));
    }

    /// <summary>
    /// Кого предлагать в списке быстрого перехода: первые десять компьютеров, у которых
    /// запрос нашёлся в имени клиента, компьютера или в подписи.
    /// </summary>
    public async Task<IActionResult> OnGetSearchAsync(string q,
        CancellationToken cancellationToken)
    {
        // q can arrive as null from binding despite its type. An empty or blank query returns an
        // empty array without loading anything.
        var query = q?.Trim() ?? string.Empty;
        if (query.Length == 0)
        {
            return new JsonResult(Array.Empty<object>());
        }

        await LoadAsync(cancellationToken);

        var machines = Calendar.Clients.SelectMany(group => group);

        // Ordering by !Hot puts hot machines first, because false sorts before true. Take(10) runs
        // after the ordering, so problem machines are never cut in favour of healthy ones.
        var found = machines
            .Where(m => m.ClientName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || m.MachineName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || (m.Alias?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true))
            .OrderBy(m => !m.Hot) // с проблемами выше
            .ThenBy(m => m.ClientName, StringComparer.CurrentCultureIgnoreCase)
            .Take(10)
            .Select(m => new
            {
                clientName = m.ClientName,
                clientKey = m.ClientKey,
                machine = m.MachineName,
                alias = m.Title,
                state = m.Silent ? "silent" : m.Hot ? "bad" : "ok",
            });

        return new JsonResult(found);
    }

    /// <summary>
    /// Запоминает объём хранилища; пустое значение его забывает.
    /// </summary>
    public async Task<IActionResult> OnPostCapacityAsync(string key, string? total, CancellationToken cancellationToken)
    {
        // RequireAdmin returns a result only when access is denied. A null result lets the handler
        // continue.
        if (RequireAdmin() is { } denied)
        {
            return denied;
        }

        try
        {
            // An empty size parses to null, which makes the repository forget the capacity. Bad
            // input from the parser or the repository throws ArgumentException, whose message is
            // shown to the operator as is.
            var bytes = HubFormat.ParseSize(total);
            await repository.SetStorageCapacityAsync(key, bytes, cancellationToken);

            Say(bytes is null
                ? $"Объём хранилища {OverviewDigest.TitleOf(key)} забыт."
                : $"Объём хранилища {OverviewDigest.TitleOf(key)} — {HubFormat.Size(bytes.Value)}.");
        }
        catch (ArgumentException error)
        {
            Say(error.Message, "bad");
        }

        // Redirecting after the post keeps a browser refresh from repeating it and lets the
        // message survive until the next GET.
        return RedirectToPage();
    }

    /// <summary>
    /// Имя и заметка хранилища в центре. Пустые имя и заметка возвращают адрес вместо имени.
    /// </summary>
    public async Task<IActionResult> OnPostStorageLabelAsync(string key, string? name, string? note,
        CancellationToken cancellationToken)
    {
        if (RequireAdmin() is { } denied)
        {
            return denied;
        }

        try
        {
            await repository.SetStorageLabelAsync(key, name, note, cancellationToken);
            // The address returns only when both name and note are blank. A note without a name
            // still counts as a label.
            Say(string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(note)
                ? $"У хранилища {OverviewDigest.TitleOf(key)} снова адрес вместо имени."
                : $"Хранилище {OverviewDigest.TitleOf(key)} подписано.");
        }
        catch (ArgumentException error)
        {
            Say(error.Message, "bad");
        }

        return RedirectToPage();
    }

    /// <summary>Отключить клиента: его задания перестают запускаться.</summary>
    public async Task<IActionResult> OnPostBlockAsync(string clientName, string reason,
        CancellationToken cancellationToken)
    {
        if (RequireAdmin() is { } denied)
        {
            return denied;
        }

        // False means the client is unknown. In that case nothing is logged or published, and the
        // operator gets the "not found" message.
        if (!await repository.SetBlockedAsync(clientName, blocked: true, reason, cancellationToken))
        {
            return NotFoundClient(clientName);
        }

        logger.LogWarning("Клиент «{Client}» отключён администратором. Причина: {Reason}", clientName, reason);

        // Список берётся после записи: клиент, которого отключили, появляется в нём сразу.
        var list = await repository.GetBlockListAsync(cancellationToken);
        // Machines are matched with ClientKey.Same rather than plain equality. When none match,
        // the wording for a single machine of the client's own is used.
        var machines = list.Machines
            .Where(m => ClientKey.Same(m.ClientName, clientName))
            .Select(m => m.MachineName).ToList();

        // The block is already written in the centre, so this only publishes the list. A
        // publishing failure leaves the block in place and turns the message into a warning.
        return await PublishAndReturnAsync(
            machines.Count == 0
                ? $"Клиент «{clientName}» отключён: задания на его машине запускаться не будут."
                : $"Клиент «{clientName}» отключён вместе с машинами: {string.Join(", ", machines)}. "
                    + "Задания на них не запустятся, какой бы клиент в них ни стоял.",
            cancellationToken);
    }

    /// <summary>Включить клиента обратно: его задания копируются как обычно.</summary>
    public async Task<IActionResult> OnPostUnblockAsync(string clientName, CancellationToken cancellationToken)
    {
        if (RequireAdmin() is { } denied)
        {
            return denied;
        }

        if (!await repository.SetBlockedAsync(clientName, blocked: false, null, cancellationToken))
        {
            return NotFoundClient(clientName);
        }

        logger.LogInformation("Клиенту «{Client}» снова разрешены копии", clientName);

        return await PublishAndReturnAsync($"Клиенту «{clientName}» снова разрешены копии.", cancellationToken);
    }

    /// <summary>
    /// Называет компьютер в центре — и само имя Windows не трогает. Только подпись:
    /// по ней длинное имя компьютера находят по словам, а не по памяти.
    /// </summary>
    public async Task<IActionResult> OnPostRenameAsync(string? clientKey, string? machineName, string? alias,
        string? returnUrl, CancellationToken cancellationToken)
    {
        if (RequireAdmin() is { } denied)
        {
            return denied;
        }

        try
        {
            // Null arguments become empty strings, so validation is left to the repository; its
            // ArgumentException is shown to the operator.
            await repository.SetMachineAliasAsync(clientKey ?? string.Empty,
                machineName ?? string.Empty, alias, cancellationToken);

            logger.LogInformation("Компьютер {Machine} клиента {Client} назван в центре «{Alias}»",
                machineName, clientKey, alias);

            // The alias is non-null in the second branch, because IsNullOrWhiteSpace returned
            // false.
            Say(string.IsNullOrWhiteSpace(alias)
                ? $"Компьютеру {machineName} возвращено имя Windows."
                : $"Компьютер {machineName} теперь называется в центре «{alias.Trim()}».");
        }
        catch (ArgumentException error)
        {
            Say(error.Message, "bad");
        }

        // Возвращает на тот экран, с которого пришли.
        return Url.IsLocalUrl(returnUrl) ? LocalRedirect(returnUrl!) : RedirectToPage();
    }

    private IActionResult NotFoundClient(string clientName)
    {
        Say($"Клиента «{clientName}» в центре нет: обновите страницу.", "bad");
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostCollectAsync(CancellationToken cancellationToken)
    {
        if (RequireAdmin() is { } denied)
        {
            return denied;
        }

        try
        {
            var result = await collector.CollectDetailedAsync(cancellationToken);

            // A collection-level problem takes precedence, so Accepted and Rejected are reported
            // only when there is no problem.
            if (result.Problem is not null)
            {
                // Сам забор не дался (хранилище недоступно и т.п.).
                Say($"Отчёты не забраны: {result.Problem}.", "warn");
            }
            else if (result.Rejected > 0)
            {
                // Непринятые файлы отложены, причина каждого — в журнале центра.
                Say($"Принято новых отчётов: {result.Accepted}. Не принято: {result.Rejected} — файлы "
                    + "отложены в папке отчётов с окончанием «.неразобран», причина каждого записана в журнал центра.",
                    "warn");
            }
            else
            {
                Say(result.Accepted > 0
                    ? $"Принято новых отчётов: {result.Accepted}."
                    : "Новых отчётов на хранилище нет.");
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Оператору — понятное объяснение, полная запись — в журнал.
            logger.LogError(error, "Отчёты забрать не удалось");
            // HubFormat.Explain supplies the operator's wording. Cancellation is excluded from the
            // catch and still propagates.
            Say("Отчёты забрать не удалось: " + HubFormat.Explain(error), "bad");
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Выкладывает список отключённых клиентов на хранилище. Запись в центре уже сделана,
    /// поэтому неудача выкладки не отменяет изменение.
    /// </summary>
    private async Task<IActionResult> PublishAndReturnAsync(string success, CancellationToken cancellationToken)
    {
        try
        {
            // The success message is shown only after publishing succeeds. Otherwise the operator
            // sees the warning instead.
            await collector.PublishBlockListAsync(cancellationToken);
            Say(success);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            logger.LogError(error, "Список отключённых клиентов не выложен на хранилище");
            Say("Изменение записано в центре, но список на хранилище обновить не удалось — "
                + "клиент узнает о нём позже. Причина: " + HubFormat.Explain(error), "warn");
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Сводка, календарь и лента с хранилищами и избранными клиентами.
    /// </summary>
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        // LoadCalendarAsync has to run first. It sets Now and Settings, and the summary's silence
        // threshold and the 30-day storage-usage window below both read them.
        var reports = await LoadCalendarAsync(cancellationToken);

        Summary = await repository.GetSummaryAsync(Settings.SilenceAlarm, cancellationToken);

        Digest = OverviewDigest.Build(
            Calendar, reports,
            await repository.GetStorageUsageAsync(Now.AddDays(-30), cancellationToken),
            await repository.GetStorageCapacitiesAsync(cancellationToken),
            await repository.GetFavoriteClientsAsync(cancellationToken),
            Now,
            await repository.GetStorageMeasurementsAsync(cancellationToken));

        // Подпись хранилища может быть заведена под любым его адресом: основным
        // или одним из прежних.
        var labels = await repository.GetStorageLabelsAsync(cancellationToken);

        // A storage label may be filed under its main key or under any former address. The main
        // key is tried first, and the first key found supplies both Name and Note. Storages
        // without a label are left unchanged.
        Digest = Digest with
        {
            Storages = Digest.Storages.Select(s =>
            {
                var key = s.AliasKeys.Prepend(s.Key).FirstOrDefault(labels.ContainsKey);
                return key is null ? s : s with { Name = labels[key].Name, Note = labels[key].Note };
            }).ToList(),
        };
    }

    /// <summary>
    /// Настройки, подписи машин, их задания и отчёты за месяц — общий запас двух видов.
    /// Возвращает отчёты, чтобы лента обошлась без второго запроса.
    /// </summary>
    private async Task<IReadOnlyList<CalendarReport>> LoadCalendarAsync(CancellationToken cancellationToken)
    {
        // Now is taken once per load, so every part of one response measures age against the same
        // moment.
        Now = timeProvider.GetUtcNow();
        Settings = await settings.GetAsync(cancellationToken);

        // Reports reach back 31 days while the calendar shows CalendarDays, which is 30.
        var reports = await repository.GetCalendarReportsAsync(Now.AddDays(-31), cancellationToken);
        Calendar = OverviewCalendar.Build(reports, await repository.GetMachineAliasesAsync(cancellationToken),
            Now, Zone, CalendarDays, Settings.SilenceAlarm,
            await repository.GetMachineJobListsAsync(cancellationToken));
        return reports;
    }
}
