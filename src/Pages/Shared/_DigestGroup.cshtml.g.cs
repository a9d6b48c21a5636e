#pragma warning disable 1591

namespace BackupManager.Hub.Pages.Shared
{
    #line hidden
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using BackupManager.Hub.Web;
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/_DigestGroup.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared__DigestGroup : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<DigestGroupPanel>
    {
        #pragma warning disable 1998
        public override async Task ExecuteAsync()
        {
            var item = Model.Item;
            // Each computer is listed once per (ClientKey, MachineName) pair, and the first entry
            // wins, so a computer present twice in Machines adds one row and counts once. Order
            // follows first appearance.
            var rows = item.Machines.GroupBy((x) => (x.Machine.ClientKey, x.Machine.MachineName)).Select((g) => g.First()).ToList();
            // Clients are counted after de-duplication, so this is the number of distinct
            // ClientKey values among the listed rows.
            var clients = rows.Select((x) => x.Machine.ClientKey).Distinct().Count();

#line default
#line hidden
            WriteLiteral("<div class=\"dr-head\">\n    <div>\n        <h2>");

#line 15 "/Pages/Shared/_DigestGroup.cshtml"
       // A failure group needs at least one machine, because Machines[0] is read. The heading is
       // that issue's text cut before ". Копия не засчитана". If the marker is absent, Split
       // returns the whole text.
       Write(item.IsFailure ? item.Machines[0].Issue.Text.Split(". Копия не засчитана", StringSplitOptions.None)[0] : $"Молчат {rows.Count} {Plural(rows.Count, "компьютер", "компьютера", "компьютеров")}");

#line default
#line hidden
            WriteLiteral("</h2>\n        <p>");

#line 16 "/Pages/Shared/_DigestGroup.cshtml"
      Write(rows.Count);

#line default
#line hidden
            WriteLiteral(" ");

#line 16 "/Pages/Shared/_DigestGroup.cshtml"
                          Write(Plural(rows.Count, "компьютер", "компьютера", "компьютеров"));

#line default
#line hidden
            WriteLiteral(" у ");

#line 16 "/Pages/Shared/_DigestGroup.cshtml"
                                                                               Write(clients);

#line default
#line hidden
            WriteLiteral(" ");

#line 16 "/Pages/Shared/_DigestGroup.cshtml"
                                                                                          Write(Plural(clients, "клиента", "клиентов", "клиентов"));

#line default
#line hidden
            WriteLiteral("</p>\n    </div>\n    <button type=\"button\" class=\"icon-btn\" data-close aria-label=\"Закрыть\">✕</button>\n</div>\n<div class=\"dr-body\">\n    <p class=\"hint\"><b>Что сделать.</b> ");

#line 20 "/Pages/Shared/_DigestGroup.cshtml"
                                     Write(item.IsFailure ? "Причина у всех одна — скорее всего, общая: хранилище, пароль или сеть. Откройте журнал любого компьютера из списка." : "Компьютер выключен, служба DralaRex Backupper остановлена или не видит хранилище отчётов. Позвоните клиенту; заменённый компьютер отключите в карточке клиента.");

#line default
#line hidden
            WriteLiteral("</p>\n");

#line 21 "/Pages/Shared/_DigestGroup.cshtml"
     // The search box appears only when there are more than 12 rows.
     if (rows.Count > 12)
    {

#line default
#line hidden
            WriteLiteral("        <input type=\"search\" class=\"group-search\" placeholder=\"Найти в списке\" aria-label=\"Найти в списке\" data-group-search>\n");

#line 23 "/Pages/Shared/_DigestGroup.cshtml"
    }

#line default
#line hidden
            WriteLiteral("    <div class=\"group-list\">\n");

#line 25 "/Pages/Shared/_DigestGroup.cshtml"
         foreach (var row in rows)
        {

#line default
#line hidden
            WriteLiteral("            <button type=\"button\" class=\"group-row\" data-panel=\"machine\" data-client=\"");

#line 26 "/Pages/Shared/_DigestGroup.cshtml"
                                                                   Write(row.Machine.ClientKey);

#line default
#line hidden
            WriteLiteral("\" data-machine=\"");

#line 26 "/Pages/Shared/_DigestGroup.cshtml"
                                                                                                    Write(row.Machine.MachineName);

#line default
#line hidden
            WriteLiteral("\" data-from=\"");

#line 26 "/Pages/Shared/_DigestGroup.cshtml"
                                                                                                                               // The group key goes with each row as data-from, so
                                                                                                                               // the machine panel can point back to this group.
                                                                                                                               Write(item.Key);

#line default
#line hidden
            WriteLiteral("\"\n                    data-s=\"");

#line 27 "/Pages/Shared/_DigestGroup.cshtml"
                       // The search text joins title, Windows name and client name. Lower-casing
                       // uses the invariant culture, so the result does not depend on the server
                       // culture.
                       Write($"{row.Machine.Title} {row.Machine.MachineName} {row.Machine.ClientName}".ToLowerInvariant());

#line default
#line hidden
            WriteLiteral("\">\n                <b>");

#line 28 "/Pages/Shared/_DigestGroup.cshtml"
              Write(row.Machine.Title);

#line default
#line hidden
            WriteLiteral("</b><span>");

#line 28 "/Pages/Shared/_DigestGroup.cshtml"
                                 Write(row.Machine.ClientName);

#line default
#line hidden
            WriteLiteral("</span>\n                <em>");

#line 29 "/Pages/Shared/_DigestGroup.cshtml"
               // In a failure group a streak of 1 or less reads "сегодня". In a silence group the
               // row shows how long there have been no reports.
               Write(item.IsFailure ? row.Streak > 1 ? $"{row.Streak}-й день" : "сегодня" : "нет отчётов " + SinceReport(row.Machine.LastAtUtc));

#line default
#line hidden
            WriteLiteral("</em>\n            </button>\n");

#line 31 "/Pages/Shared/_DigestGroup.cshtml"
        }

#line default
#line hidden
            WriteLiteral("    </div>\n</div>\n");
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<DigestGroupPanel> Html { get; private set; } = default!;

        /// <summary>
        /// Russian plural rule. 1, 21 and 101 take "one". 2–4 and 22–24 take "few". 11–14, 0 and
        /// 5–20 take "many".
        /// </summary>
        private static string Plural(int n, string one, string few, string many)
        {
            if (n % 10 == 1 && n % 100 != 11)
                return one;
            var rest = n % 10;
            return rest >= 2 && rest <= 4 && (n % 100 < 10 || n % 100 >= 20) ? few : many;
        }

        /// <summary>
        /// Returns "—" when there has never been a report. From one day on it shows whole days,
        /// truncated, so 47 hours shows "1 день". Below a day it shows whole hours, floored at 0,
        /// so a timestamp ahead of Now shows "0 ч".
        /// </summary>
        private string SinceReport(DateTimeOffset? at)
        {
            if (at is not DateTimeOffset value)
                return "—";
            var days = (int)(Model.Now - value).TotalDays;
            if (days >= 1)
                return $"{days} {Plural(days, "день", "дня", "дней")}";
            return $"{Math.Max(0, (int)(Model.Now - value).TotalHours)} ч";
        }
    }
}
#pragma warning restore 1591
