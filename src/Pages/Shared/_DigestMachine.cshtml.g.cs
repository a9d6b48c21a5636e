#pragma warning disable 1591

namespace BackupManager.Hub.Pages.Shared
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using BackupManager.Hub.Web;
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/_DigestMachine.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared__DigestMachine : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DigestMachinePanel>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            var m = Model.Machine;
            var problem = Model.Problem;
            // ru-RU gives Russian month names for "d MMMM" and the dd.MM tooltips, whatever the
            // server culture is.
            var culture = CultureInfo.GetCultureInfo("ru-RU");
            // The problem's own fortnight wins. Otherwise the machine's last 14 days are used, or
            // all of them when there are 14 or fewer.
            var fortnight = problem?.Fortnight ?? (m.Days.Count <= 14 ? m.Days : m.Days.Skip(m.Days.Count - 14).ToList());
            // Silence is checked before Hot, so a silent machine reads "молчит" even when Hot is
            // also set.
            var status = m.Silent ? "silent" : m.Hot ? "bad" : "ok";

#line default
#line hidden
            WriteLiteral("<div class=\"dr-head\">\n");

#line 9 "/Pages/Shared/_DigestMachine.cshtml"
     // A back button appears only when the panel was opened from a group. From carries that
     // group's key.
     if (!string.IsNullOrEmpty(Model.From))
    {

#line default
#line hidden
            WriteLiteral("        <button type=\"button\" class=\"icon-btn\" data-panel=\"group\" data-key=\"");

#line 10 "/Pages/Shared/_DigestMachine.cshtml"
                                                                   Write(Model.From);

#line default
#line hidden
            WriteLiteral("\" aria-label=\"Назад к списку\">←</button>\n");

#line 11 "/Pages/Shared/_DigestMachine.cshtml"
    }

#line default
#line hidden
            WriteLiteral("    <div>\n        <h2>");

#line 13 "/Pages/Shared/_DigestMachine.cshtml"
       Write(m.Title);

#line default
#line hidden
            WriteLiteral("</h2>\n        <p>");

#line 14 "/Pages/Shared/_DigestMachine.cshtml"
      Write(m.ClientName);

#line 15 "/Pages/Shared/_DigestMachine.cshtml"
 if (m.Alias != null)
{
                Write(" · Windows: "
                + m.MachineName);
}

#line default
#line hidden
            WriteLiteral("</p>\n    </div>\n    <button type=\"button\" class=\"icon-btn\" data-close aria-label=\"Закрыть\">✕</button>\n</div>\n<div class=\"dr-body\">\n    <span");

            BeginWriteAttribute("class", " class=\"", 1593, "\"", 1614, 2);
            WriteAttributeValue("", 1601, "status", 1601, 6, true);
            WriteAttributeValue(" ", 1607, status, 1608, 6, false);
            EndWriteAttribute();
            WriteLiteral(">");

#line 18 "/Pages/Shared/_DigestMachine.cshtml"
            Write(status == "bad" ? "сбой" : status == "silent" ? "молчит" : "в порядке");

#line default
#line hidden
            WriteLiteral("</span>\n");

#line 19 "/Pages/Shared/_DigestMachine.cshtml"
     if (problem != null)
    {

#line default
#line hidden
            WriteLiteral("        <div class=\"err\">\n            ");

#line 21 "/Pages/Shared/_DigestMachine.cshtml"
       // A Bad issue shows its own text cut before ". Копия не засчитана". Any other state gets
       // the generic silence wording.
       Write(problem.Issue.State == DayState.Bad ? problem.Issue.Text.Split(". Копия не засчитана", StringSplitOptions.None)[0] : "Отчётов нет дольше обычного");

#line default
#line hidden
            WriteLiteral("\n            <small>");

#line 22 "/Pages/Shared/_DigestMachine.cshtml"
              // For Bad, the job name is added only when JobName is set. The "копия не засчитана"
              // sentence appears either way.
              Write(problem.Issue.State != DayState.Bad ? "Компьютер выключен, служба DralaRex Backupper остановлена или не видит хранилище отчётов." : problem.Issue.JobName != null ? "Задание «" + problem.Issue.JobName + "». Копия не засчитана, старые копии на месте." : "Копия не засчитана, старые копии на месте.");

#line default
#line hidden
            WriteLiteral("</small>\n        </div>\n");

#line 24 "/Pages/Shared/_DigestMachine.cshtml"
        // Technical details appear only for a Bad issue whose Detail is not blank.
        if (problem.Issue.State == DayState.Bad && !string.IsNullOrWhiteSpace(problem.Issue.Detail))
        {

#line default
#line hidden
            WriteLiteral("            <details class=\"folded\">\n                <summary>Технические подробности</summary>\n                <pre class=\"tech\">");

#line 27 "/Pages/Shared/_DigestMachine.cshtml"
                              Write(problem.Issue.Detail);

#line default
#line hidden
            WriteLiteral("</pre>\n            </details>\n");

#line 29 "/Pages/Shared/_DigestMachine.cshtml"
        }
    }

#line default
#line hidden
            WriteLiteral("    <dl class=\"kv\">\n        <dt>Последняя успешная копия</dt>\n        <dd");

            BeginWriteAttribute("class", " class=\"", 2582, "\"", 2675, 1);

#line 34 "/Pages/Shared/_DigestMachine.cshtml"
// The cell turns "bad" only when a proven copy exists and is more than 2 days old. A null value
// makes Razor drop the class attribute.
WriteAttributeValue("", 2590, problem?.LastProvenUtc is DateTimeOffset last && Model.Now - last > TimeSpan.FromDays(2) ? "bad" : null, 2590, 85, false);

            EndWriteAttribute();
            WriteLiteral(">");

#line 34 "/Pages/Shared/_DigestMachine.cshtml"
                                                                                                                                                       // Fallback order: the problem's last proven copy,
                                                                                                                                                       // then the machine's last report but only if its
                                                                                                                                                       // state was Ok, then "не было".
                                                                                                                                                       Write(problem?.LastProvenUtc is DateTimeOffset proven ? Ago(proven) + " · " + LocalTime(proven, culture) : m.LastState == DayState.Ok && m.LastAtUtc is DateTimeOffset lastReport ? Ago(lastReport) + " · " + LocalTime(lastReport, culture) : "не было");

#line default
#line hidden
            WriteLiteral("</dd>\n");

#line 35 "/Pages/Shared/_DigestMachine.cshtml"
        if (problem?.Issue.State == DayState.Bad)
        {

#line default
#line hidden
            WriteLiteral("            <dt>Сбой</dt><dd>");

#line 36 "/Pages/Shared/_DigestMachine.cshtml"
                        Write(problem.Streak > 1 ? $"{problem.Streak}-й день подряд" : "сегодня");

#line default
#line hidden
#nullable restore
#line 36 "/Pages/Shared/_DigestMachine.cshtml"
                                                                                             // Writing null outputs nothing, so the time part is
                                                                                             // dropped when the issue has no AtUtc.
                                                                                             Write(problem.Issue.AtUtc == null ? null : " · последний " + LocalTime(problem.Issue.AtUtc.Value, culture));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\n");

#line 37 "/Pages/Shared/_DigestMachine.cshtml"
        }
        else if (problem?.Issue.State == DayState.Silent && m.LastAtUtc is DateTimeOffset at)
        {

#line default
#line hidden
            WriteLiteral("            <dt>Последний отчёт</dt><dd>");

#line 39 "/Pages/Shared/_DigestMachine.cshtml"
                                 Write(Ago(at));

#line default
#line hidden
            WriteLiteral(" · ");

#line 39 "/Pages/Shared/_DigestMachine.cshtml"
                                                 Write(LocalTime(at, culture));

#line default
#line hidden
            WriteLiteral("</dd>\n");

#line 40 "/Pages/Shared/_DigestMachine.cshtml"
        }

#line default
#line hidden
            WriteLiteral("        <dt>Задания</dt><dd>");

#line 41 "/Pages/Shared/_DigestMachine.cshtml"
                     Write(string.IsNullOrEmpty(m.Jobs) ? "—" : m.Jobs);

#line default
#line hidden
            WriteLiteral("</dd>\n    </dl>\n    <h3 class=\"label\">14 дней</h3>\n    <div class=\"strip14\">\n");

#line 45 "/Pages/Shared/_DigestMachine.cshtml"
         foreach (var day in fortnight)
        {

#line default
#line hidden
            WriteLiteral("            <i");

            BeginWriteAttribute("class", " class=\"", 3452, "\"", 3475, 1);

#line 46 "/Pages/Shared/_DigestMachine.cshtml"
WriteAttributeValue("", 3460, DayClass(day.State), 3460, 15, false);

            EndWriteAttribute();
            BeginWriteAttribute("title", " title=\"", 3476, "\"", 3565, 2);

#line 46 "/Pages/Shared/_DigestMachine.cshtml"
WriteAttributeValue("", 3484, day.Date.ToString("dd.MM", culture), 3484, 36, false);

#line default
#line hidden
#nullable restore
#line 46 "/Pages/Shared/_DigestMachine.cshtml"
// The tooltip becomes "dd.MM" alone or "dd.MM: problem". The null part adds nothing.
WriteAttributeValue("", 3520, day.Problem == null ? null : ": " + day.Problem, 3520, 45, false);

            EndWriteAttribute();
            WriteLiteral("></i>\n");

#line 47 "/Pages/Shared/_DigestMachine.cshtml"
        }

#line default
#line hidden
            WriteLiteral("    </div>\n    <div class=\"strip14-l\"><span>");

#line 49 "/Pages/Shared/_DigestMachine.cshtml"
                            // This label needs at least one day, because fortnight[0] is read. The
                            // left label is the first day shown and the right label is fixed to
                            // "сегодня".
                            Write(fortnight[0].Date.ToString("d MMMM", culture));

#line default
#line hidden
            WriteLiteral("</span><span>сегодня</span></div>\n");

#line 50 "/Pages/Shared/_DigestMachine.cshtml"
     if (problem?.Issue.State == DayState.Silent)
    {

#line default
#line hidden
            WriteLiteral("        <p class=\"hint\"><b>Что сделать.</b> Позвоните клиенту: включён ли компьютер и запущена ли служба DralaRex Backupper. Если компьютер заменили — отключите старый в карточке клиента.</p>\n");

#line 52 "/Pages/Shared/_DigestMachine.cshtml"
    }

#line default
#line hidden
            WriteLiteral("</div>\n<div class=\"dr-foot\">\n");

#line 54 "/Pages/Shared/_DigestMachine.cshtml"
     // The primary link appears only when the issue has a report id. It opens the client's reports
     // at anchor "r-" + id.
     if (problem?.Issue.ReportId is string rid)
    {

#line default
#line hidden
            WriteLiteral("        <a class=\"btn primary\"");

            BeginWriteAttribute("href", " href=\"", 4058, "\"", 4128, 4);
            WriteAttributeValue("", 4065, "/Reports?client=", 4065, 16, true);

#line 55 "/Pages/Shared/_DigestMachine.cshtml"
// The client name is escaped because it goes into a query string and may hold spaces, '&' or '#'.
WriteAttributeValue("", 4081, Uri.EscapeDataString(m.ClientName), 4081, 35, false);

            WriteAttributeValue("", 4116, "#r-", 4116, 3, true);
            WriteAttributeValue("", 4119, rid, 4119, 9, false);
            EndWriteAttribute();
            WriteLiteral(">");

#line 55 "/Pages/Shared/_DigestMachine.cshtml"
                                                                                                                        Write(problem.Issue.State == DayState.Bad ? "Журнал копии" : "Последний отчёт");

#line default
#line hidden
            WriteLiteral("</a>\n");

#line 56 "/Pages/Shared/_DigestMachine.cshtml"
    }

#line default
#line hidden
            WriteLiteral("    <a class=\"btn\"");

            BeginWriteAttribute("href", " href=\"", 4228, "\"", 4286, 2);
            WriteAttributeValue("", 4235, "/Reports?client=", 4235, 16, true);

#line 57 "/Pages/Shared/_DigestMachine.cshtml"
WriteAttributeValue("", 4251, Uri.EscapeDataString(m.ClientName), 4251, 35, false);

            EndWriteAttribute();
            WriteLiteral(">История копий</a>\n    <a class=\"btn\"");

            BeginWriteAttribute("href", " href=\"", 4324, "\"", 4382, 2);
            WriteAttributeValue("", 4331, "/Clients?client=", 4331, 16, true);

#line 58 "/Pages/Shared/_DigestMachine.cshtml"
WriteAttributeValue("", 4347, Uri.EscapeDataString(m.ClientName), 4347, 35, false);

            EndWriteAttribute();
            WriteLiteral(">Карточка клиента</a>\n</div>\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DigestMachinePanel> Html { get; private set; } = default!;

        /// <summary>
        /// Same rule as the group panel: 1 and 21 take "one", 2–4 take "few", 11–14 and 5–20 take
        /// "many".
        /// </summary>
        private static string Plural(int n, string one, string few, string many)
        {
            if (n % 10 == 1 && n % 100 != 11)
                return one;
            var rest = n % 10;
            return rest >= 2 && rest <= 4 && (n % 100 < 10 || n % 100 >= 20) ? few : many;
        }

        /// <summary>
        /// The time is converted to Model.Zone before formatting, so dates follow that zone and not
        /// the server's. The culture supplies Russian month names.
        /// </summary>
        private string LocalTime(DateTimeOffset at, CultureInfo culture)
        {
            return TimeZoneInfo.ConvertTime(at, Model.Zone).ToString("d MMMM, HH:mm", culture);
        }

        /// <summary>
        /// Under 24 hours it shows whole hours, floored at 0, so a future time reads "0 ч назад".
        /// From 24 hours on it shows truncated days, so 47 hours reads "1 день назад".
        /// </summary>
        private string Ago(DateTimeOffset at)
        {
            var span = Model.Now - at;
            if (span.TotalHours < 24)
                return $"{Math.Max(0, (int)span.TotalHours)} ч назад";
            var days = (int)span.TotalDays;
            return $"{days} {Plural(days, "день", "дня", "дней")} назад";
        }

        /// <summary>
        /// Any state without a case gets an empty class, so its square has no state styling.
        /// </summary>
        private static string DayClass(DayState state)
        {
            switch (state)
            {
                case DayState.Ok:
                    return "ok";
                case DayState.Bad:
                    return "bad";
                case DayState.Miss:
                    return "miss";
                case DayState.Silent:
                    return "silent";
                default:
                    return string.Empty;
            }
        }
    }
}
#pragma warning restore 1591
