namespace BackupManager.Hub.Pages.Shared;
using System;
using System.Linq;
#pragma warning disable 1591

#line hidden
[global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/_DigestStorage.cshtml")]
[global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
#nullable restore
internal sealed class Pages_Shared__DigestStorage : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DigestStoragePanel>
{
    private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
    private string __tagHelperStringValueBuffer;
    private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
    /// <summary>
    /// The scope manager is created on first use, which is the first form below.
    /// </summary>
    private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager => __backed__tagHelperScopeManager ?? (__backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope));
    private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
    private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
    #pragma warning disable 1998
    public async override global::System.Threading.Tasks.Task ExecuteAsync()
    {
        var s = Model.Storage;
        // Culture is fixed to ru-RU, so month names stay Russian whatever culture the request
        // carries.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
        // The forecast date counts from today in Model.Zone, not in UTC. Near midnight those two
        // can be different days.
        var localNow = System.TimeZoneInfo.ConvertTime(Model.Now, Model.Zone);
        // Tight wins over Soon. A null value makes Razor leave the class attribute off the Free
        // and Forecast cells.
        var cellClass = s.Tight ? "bad" : (s.Soon ? "warn" : null);
        // Machines are compared ignoring case, so jobs on "PC1" and "pc1" count as one computer.
        var hosts = s.Writers.Select(w => w.Machine).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        WriteLiteral("<div class=\"dr-head\">\n    <div><h2>");
#nullable restore
        // A user-set Name replaces Title in the heading. Title then moves to the line below, so it
        // is never shown twice. Write HTML-encodes these user-entered strings.
        Write(s.Name ?? s.Title);
#line default
#line hidden
#nullable disable
        WriteLiteral("</h2>");
#nullable restore
        if (s.Name is not null)
        {
#line default
#line hidden
#nullable disable
            WriteLiteral(" <p>");
#nullable restore
            Write(s.Title);
#line default
#line hidden
#nullable disable
            WriteLiteral("</p> ");
#nullable restore
        }
#line default
#line hidden
#nullable disable
#nullable restore
        if (s.Note is not null)
        {
#line default
#line hidden
#nullable disable
            WriteLiteral(" <p class=\"note\">");
#nullable restore
            Write(s.Note);
#line default
#line hidden
#nullable disable
            WriteLiteral("</p> ");
#nullable restore
        }
#line default
#line hidden
#nullable disable
#nullable restore
        if (s.Aliases.Count > 0)
        {
#line default
#line hidden
#nullable disable
            WriteLiteral(" <p>та же папка: ");
#nullable restore
            Write(string.Join(", ", s.Aliases));
#line default
#line hidden
#nullable disable
            WriteLiteral("</p> ");
#nullable restore
        }
#line default
#line hidden
#nullable disable
        WriteLiteral("<p>заданий: ");
#nullable restore
        Write(s.Writers.Count);
#line default
#line hidden
#nullable disable
        WriteLiteral(", ");
#nullable restore
        Write(hosts);
#line default
#line hidden
#nullable disable
        WriteLiteral(" ");
#nullable restore
        Write(Plural(hosts, "компьютер", "компьютера", "компьютеров"));
#line default
#line hidden
#nullable disable
        WriteLiteral("</p></div>\n    <button type=\"button\" class=\"icon-btn\" data-close aria-label=\"Закрыть\">✕</button>\n</div>\n<div class=\"dr-body\">\n    <dl class=\"kv\">\n        <dt>Наши копии</dt><dd>");
#nullable restore
        Write(BackupManager.Hub.Web.HubFormat.Size(s.OursBytes));
#line default
#line hidden
#nullable disable
#nullable restore
        // The time of the latest report is shown in Model.Zone. The suffix is omitted when no
        // report time exists.
        Write(s.MeasuredAtUtc is { } measuredAt ? " — по отчётам, последний " + System.TimeZoneInfo.ConvertTime(measuredAt, Model.Zone).ToString("d MMMM HH:mm", culture) : null);
#line default
#line hidden
#nullable disable
        WriteLiteral("</dd>\n        <dt>Объём</dt><dd>");
#nullable restore
        // A null TotalBytes means capacity is unknown. The Forecast cell also branches on this.
        Write(s.TotalBytes is { } total ? BackupManager.Hub.Web.HubFormat.Size(total) + " — " + Source(s.CapacitySource) : "неизвестен — хранилище его не сообщает");
#line default
#line hidden
#nullable disable
        WriteLiteral("</dd>\n        <dt>Чужие файлы</dt><dd>");
#nullable restore
        Write(s.OtherBytes is { } other ? BackupManager.Hub.Web.HubFormat.Size(other) : "неизвестно");
#line default
#line hidden
#nullable disable
        WriteLiteral("</dd>\n        <dt>Свободно</dt><dd");
        BeginWriteAttribute("class", " class=\"", 2219, "\"", 2233, 1);
#nullable restore
        WriteAttributeValue("", 2227, cellClass, 2227, 6, false);
#line default
#line hidden
#nullable disable
        EndWriteAttribute();
        WriteLiteral(">");
#nullable restore
        // Free space is shown with a caveat when MeasuredFreeBytes is null, since foreign files
        // were not taken into account.
        Write(s.FreeBytes is { } free ? BackupManager.Hub.Web.HubFormat.Size(free) + (s.MeasuredFreeBytes is null ? " (без учёта чужих файлов)" : null) : "неизвестно");
#line default
#line hidden
#nullable disable
        WriteLiteral("</dd>\n        <dt>Рост</dt><dd>");
#nullable restore
        // Zero or negative growth both read as "not growing".
        Write(s.PerDayBytes > 0 ? "~" + BackupManager.Hub.Web.HubFormat.Size(s.PerDayBytes) + " в сутки" : "не растёт");
#line default
#line hidden
#nullable disable
#nullable restore
        // The 30-day window is fixed text here.
        Write(", среднее за 30 дней");
#line default
#line hidden
#nullable disable
        WriteLiteral("</dd>\n        <dt>Прогноз</dt><dd");
        BeginWriteAttribute("class", " class=\"", 2563, "\"", 2577, 1);
#nullable restore
        WriteAttributeValue("", 2571, cellClass, 2571, 6, false);
#line default
#line hidden
#nullable disable
        EndWriteAttribute();
        WriteLiteral(">");
#nullable restore
        // With DaysLeft set: up to 365 days shows a date and a count, for example 20 days from 10
        // March gives "~30 марта, через 20 дней". Above 365 it says "more than a year". With
        // DaysLeft null, known capacity reads as "lasts long" and unknown capacity asks the user
        // to enter it.
        Write(s.DaysLeft is { } days ? days <= 365 ? $"заполнится ~{localNow.AddDays(days).ToString("d MMMM", culture)}, через {days} {Plural(days, "день", "дня", "дней")}" : "хватит больше чем на год" : s.TotalBytes is not null ? "хватит надолго" : "нужен объём хранилища");
#line default
#line hidden
#nullable disable
        WriteLiteral("</dd>\n    </dl>\n    ");
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "9fe867c0e7bc2a63fe22aabace16fe4061a576397345a2ca29f1365b943f293813110", async() => {
            WriteLiteral("\n        <input type=\"hidden\" name=\"key\"");
            BeginWriteAttribute("value", " value=\"", 3000, "\"", 3014, 1);
#nullable restore
            // The hidden key tells the handler which storage the capacity belongs to.
            WriteAttributeValue("", 3008, s.Key, 3008, 6, false);
#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n        <label for=\"cap-total\">Объём хранилища</label>\n        <div class=\"row\">\n            <input id=\"cap-total\" type=\"text\" name=\"total\" placeholder=\"например, 2 ТБ\"");
            BeginWriteAttribute("value", " value=\"", 3185, "\"", 3244, 1);
#nullable restore
            // The field is prefilled with HubFormat.Size text. Resubmitting it unchanged sends
            // that formatted text, not a byte count. An empty field is described to the user as
            // "forget".
            WriteAttributeValue("", 3193, s.TotalBytes is { } known ? BackupManager.Hub.Web.HubFormat.Size(known) : null, 3193, 51, false);
#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" autocomplete=\"off\">\n            <button type=\"submit\" class=\"primary\">Сохранить</button>\n        </div>\n        <small>Если хранилище объём не сообщает. Пусто — забыть.</small>\n    ");
        }
        );
        // Each form gets fresh tag helper instances. The helper objects are shared fields, so they
        // must be reassigned before each form.
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
        // Both forms post to /Index and differ only in the handler attribute: Capacity here,
        // StorageLabel below. A post-method FormTagHelper also emits the antiforgery token.
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Page = (string)__tagHelperAttribute_1.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_2.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
        __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_3);
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        // The form body delegate runs only if no tag helper has already replaced the content.
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        // End must pair with Begin before the next form opens a new scope.
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
        WriteLiteral("\n    ");
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "9fe867c0e7bc2a63fe22aabace16fe4061a576397345a2ca29f1365b943f293816272", async() => {
            WriteLiteral("\n        <input type=\"hidden\" name=\"key\"");
            BeginWriteAttribute("value", " value=\"", 3566, "\"", 3580, 1);
#nullable restore
            // Same key as in the capacity form. The name and note are saved against the same
            // storage.
            WriteAttributeValue("", 3574, s.Key, 3574, 6, false);
#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n        <label for=\"st-name\">Своё имя</label>\n        <input id=\"st-name\" type=\"text\" name=\"name\"");
            BeginWriteAttribute("maxlength", " maxlength=\"", 3680, "\"", 3750, 1);
#nullable restore
            // These length limits are enforced only by the browser: 60 characters for the name,
            // 300 for the note.
            WriteAttributeValue("", 3692, BackupManager.Hub.Data.HubRepository.StorageNameMaxLength, 3692, 58, false);
#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" placeholder=\"например, NAS в бухгалтерии\"");
            BeginWriteAttribute("value", " value=\"", 3793, "\"", 3808, 1);
#nullable restore
            WriteAttributeValue("", 3801, s.Name, 3801, 7, false);
#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" autocomplete=\"off\">\n        <label for=\"st-note\">Описание</label>\n        <div class=\"row\">\n            <input id=\"st-note\" type=\"text\" name=\"note\"");
            BeginWriteAttribute("maxlength", " maxlength=\"", 3957, "\"", 4027, 1);
#nullable restore
            WriteAttributeValue("", 3969, BackupManager.Hub.Data.HubRepository.StorageNoteMaxLength, 3969, 58, false);
#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" placeholder=\"для себя: где стоит, чьё\"");
            BeginWriteAttribute("value", " value=\"", 4067, "\"", 4082, 1);
#nullable restore
            WriteAttributeValue("", 4075, s.Note, 4075, 7, false);
#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" autocomplete=\"off\">\n            <button type=\"submit\" class=\"primary\">Сохранить</button>\n        </div>\n        <small>Только для вас, на копии не влияет.</small>\n    ");
        }
        );
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Page = (string)__tagHelperAttribute_1.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
        __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_4.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_4);
        __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_3);
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
        WriteLiteral("\n    <h3 class=\"label\">Кто пишет сюда</h3>\n    <ul class=\"writers\">\n");
#nullable restore
        foreach (var w in s.Writers)
        {
            // Each writer's last backup time is shown in Model.Zone, like the other times on the
            // panel.
            var localLast = System.TimeZoneInfo.ConvertTime(w.LastAtUtc, Model.Zone);

#line default
#line hidden
#nullable disable
            WriteLiteral("            <li>\n                <span class=\"w-main\"><b>");
#nullable restore
            // A blank or whitespace job name shows a generic word, so the bold label is never
            // empty.
            Write(string.IsNullOrWhiteSpace(w.Job) ? "задание" : w.Job);
#line default
#line hidden
#nullable disable
            WriteLiteral("</b> <span class=\"c\">");
#nullable restore
            Write(w.Machine);
#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
            Write(w.Client);
#line default
#line hidden
#nullable disable
            WriteLiteral("</span></span>\n                <span class=\"w-size\">");
#nullable restore
            Write(BackupManager.Hub.Web.HubFormat.Size(w.Bytes));
#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n                <span class=\"w-meta\">");
#nullable restore
            // The per-day figure and its separator appear only for positive growth. Otherwise the
            // line starts with "последняя копия".
            Write(w.PerDayBytes > 0 ? "+" + BackupManager.Hub.Web.HubFormat.Size(w.PerDayBytes) + " в сутки · " : null);
#line default
#line hidden
#nullable disable
            WriteLiteral("последняя копия ");
#nullable restore
            Write(localLast.ToString("d MMM HH:mm", culture));
#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n            </li>\n");
#nullable restore
        }

#line default
#line hidden
#nullable disable
        WriteLiteral("    </ul>\n</div>\n");
    }
    #pragma warning restore 1998
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
    public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
    public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
    public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
    public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
    [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
    public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DigestStoragePanel> Html { get; private set; }
    private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
    private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page", "/Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "Capacity", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("cap-form"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_4 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "StorageLabel", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
    #pragma warning restore 1998
    #nullable restore
    /// <summary>
    /// Picks the Russian plural form from the last two digits of n: 1, 21 and 101 take "one"; 2–4,
    /// 22 and 103 take "few"; 0, 5–20, 25 and 111 take "many". The 11–14 endings are checked before
    /// the last digit alone, so 12 gives "many", not "few". Any negative n leaves a negative
    /// remainder and gets "many".
    /// </summary>
    internal static string Plural(int n, string one, string few, string many)
        => (n % 10) == 1 && (n % 100) != 11 ? one : (n % 10) is >= 2 and <= 4 && (n % 100) is < 10 or >= 20 ? few : many;

    /// <summary>
    /// Turns the stored capacity-source key into the phrase shown after the capacity. The keys must
    /// match the stored values exactly. A null or unlisted key falls through to the "measured by
    /// the program" phrase.
    /// </summary>
    internal static string Source(string? source) => source switch
    {
        "windows" => "сообщила Windows",
        "webdav-quota" => "сообщил сервер WebDAV (квота)",
        "sftp-statvfs" => "сообщил сервер SFTP",
        "ftp-quota" => "квота сервера FTP",
        "ftp-smb" => "сообщила Windows по сетевой папке того же NAS",
        "ftp-avbl" => "сообщил сервер FTP (только свободное место)",
        "smb-job" => "сообщила Windows по сетевой папке другого задания на том же NAS",
        "windows-session" => "сообщила Windows в сеансе вошедшего пользователя",
        "manual" => "вписан вами",
        _ => "по замеру программы",
    };

    #line default
}
