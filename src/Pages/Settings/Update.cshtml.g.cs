#pragma warning restore 1591

namespace BackupManager.Hub.Pages.Settings
{
    using BackupManager.Core.Updates;
    using BackupManager.Hub.Web;

    // This attribute ties the class to the page path "/Pages/Settings/Update.cshtml", which is the
    // path routing and page lookup use to find it.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Settings/Update.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Settings_Update : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The scope manager is created on first use and then reused. Every Begin on it must be
        /// matched by an End, or the nested writing scopes stop lining up.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "Check", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-page-handler", "Install", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 1998
        /// <summary>
        /// The order of the Write calls is the order of the HTML. Moving a block moves it on the
        /// page.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // These values are set before any output so that the layout, which renders after this
            // body, can read the title, active tab and subtitle.
            ViewData["Title"] = "Обновление";
            ViewData["Tab"] = "update";
            ViewData["Subtitle"] = "Новая версия ставится только по кнопке";
            
            #nullable restore
#line 3 "/Pages/Settings/Update.cshtml"
  
    var hub = Model.Hub;

#line default
#line hidden
#nullable disable

            WriteLiteral("\n<section>\n    <div class=\"card pad\">\n        <h3>Центр отчётов</h3>\n        <p>\n            Установлена версия <b>");
            
            #nullable restore
#line 10 "/Pages/Settings/Update.cshtml"
                             Write(hub.CurrentVersion);

#line default
#line hidden
#nullable disable

            WriteLiteral("</b>.\n");
            
            #nullable restore
#line 11 "/Pages/Settings/Update.cshtml"
             // The "latest version" line needs a finished check with no error. Before the first
             // check, or after a failed one, the page makes no claim either way.
             if (hub.AvailableVersion != null)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <span>На сайте DralaRex есть версия <b>");
            
            #nullable restore
#line 13 "/Pages/Settings/Update.cshtml"
                                              Write(hub.AvailableVersion);

#line default
#line hidden
#nullable disable

            WriteLiteral("</b>");
            
            #nullable restore
#line 13 "/Pages/Settings/Update.cshtml"
                                                                        Write(hub.AvailableReleaseDate is { } date ? $" от {date:dd.MM.yyyy}" : string.Empty);

#line default
#line hidden
#nullable disable

            WriteLiteral(".</span>\n");
            
            #nullable restore
#line 14 "/Pages/Settings/Update.cshtml"
            }
            else if (hub.LastCheckedUtc is not null && hub.LastCheckError is null)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <span>Это последняя версия.</span>\n");
            
            #nullable restore
#line 17 "/Pages/Settings/Update.cshtml"
            }

#line default
#line hidden
#nullable disable

            WriteLiteral("        </p>\n");
            
            #nullable restore
#line 19 "/Pages/Settings/Update.cshtml"
         // A running update takes priority over hub.Message, so a stale message stays hidden until
         // the update finishes.
         if (hub.InProgress)
        {

#line default
#line hidden
#nullable disable

            // data-version carries the version that was installed when the page was rendered, next
            // to the status URL the bar watches.
            WriteLiteral("            <div class=\"say ok update-bar\" data-update-watch=\"/Settings/Update?handler=Status\" data-version=\"");
            
            #nullable restore
#line 20 "/Pages/Settings/Update.cshtml"
                                                                                                                                                                   Write(hub.CurrentVersion);

#line default
#line hidden
#nullable disable

            WriteLiteral("\">\n                <span data-update-text>");
            
            #nullable restore
#line 21 "/Pages/Settings/Update.cshtml"
                                Write(HubFormat.UpdateStatus(hub));

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n                <progress class=\"update-progress\" max=\"100\"");
            BeginWriteAttribute("value", " value=\"", 1135, "\"", 1170, 1);
            
            #nullable restore
#line 22 "/Pages/Settings/Update.cshtml"
// An unknown percent renders as 0. The hidden attribute below then hides the bar, so the 0 is
// never shown as real progress.
WriteAttributeValue("", 1143, hub.DownloadPercent ?? 0, 1143, 27, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("hidden", " hidden=\"", 1171, "\"", 1210, 1);
            
            #nullable restore
#line 22 "/Pages/Settings/Update.cshtml"
// Razor drops an attribute whose only value is false and writes hidden="hidden" when it is true.
// The bar is therefore hidden exactly when DownloadPercent is null.
WriteAttributeValue("", 1180, hub.DownloadPercent is null, 1180, 30, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("></progress>\n            </div>\n");
            
            #nullable restore
#line 24 "/Pages/Settings/Update.cshtml"
        }
        else if (!string.IsNullOrWhiteSpace(hub.Message))
        {

#line default
#line hidden
#nullable disable

            WriteLiteral("            <p");
            BeginWriteAttribute("class", " class=\"", 1335, "\"", 1396, 2);
            WriteAttributeValue("", 1343, "say", 1343, 3, true);
            
            #nullable restore
#line 26 "/Pages/Settings/Update.cshtml"
// The class always starts with "say" and ends with "bad" for the Failed phase or "ok" for any
// other phase.
WriteAttributeValue(" ", 1346, hub.Phase == UpdatePhase.Failed ? "bad" : "ok", 1347, 49, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
            
            #nullable restore
#line 26 "/Pages/Settings/Update.cshtml"
                                                                                                Write(hub.Message);

#line default
#line hidden
#nullable disable

            WriteLiteral("</p>\n");
            
            #nullable restore
#line 27 "/Pages/Settings/Update.cshtml"
        }
        // This sits outside the chain above, so a failed check is shown together with progress or
        // a message, not instead of them.
        if (hub.LastCheckError is { } failure)
        {

#line default
#line hidden
#nullable disable

            WriteLiteral("            <p class=\"say warn\">Последняя проверка не удалась: ");
            
            #nullable restore
#line 29 "/Pages/Settings/Update.cshtml"
                                                      Write(failure);

#line default
#line hidden
#nullable disable

            WriteLiteral("</p>\n");
            
            #nullable restore
#line 30 "/Pages/Settings/Update.cshtml"
        }

#line default
#line hidden
#nullable disable

            WriteLiteral("        <p class=\"sub\">\n            Новые версии проверяются раз в час");
            
            #nullable restore
#line 32 "/Pages/Settings/Update.cshtml"
                                       // The time of the last check is appended only after at
                                       // least one check has happened.
                                       Write(hub.LastCheckedUtc is { } lastChecked
                ? " (последний раз — " + HubFormat.Full(lastChecked) + ")"
                : string.Empty);

#line default
#line hidden
#nullable disable

            WriteLiteral(" и ставятся только по кнопке. Настройки, отчёты и пропуска сохраняются.\n");
            
            #nullable restore
#line 34 "/Pages/Settings/Update.cshtml"
             // The installer log is shown only in the Failed phase, even when a path is known in
             // other phases.
             if (hub.InstallerLogPath is { } log && hub.Phase == UpdatePhase.Failed)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <br><span>Журнал установки: <code>");
            
            #nullable restore
#line 36 "/Pages/Settings/Update.cshtml"
                                           Write(log);

#line default
#line hidden
#nullable disable

            WriteLiteral("</code></span>\n");
            
            #nullable restore
#line 37 "/Pages/Settings/Update.cshtml"
            }

#line default
#line hidden
#nullable disable

            WriteLiteral("        </p>\n        <div class=\"row\">\n            ");
            // This form posts to the Check handler. FormTagHelper with method post also adds the
            // antiforgery token that the POST handler expects.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "8e5c64133a94c39ca627a2f40b886ab94559a6917f9ea38bfc3587983e8c3aed11294", async() => {
                WriteLiteral("\n                <button type=\"submit\">Проверить сейчас</button>\n            ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no tag helper has set the content, the form body written in the lambda above is
            // rendered instead.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
            
            #nullable restore
#line 41 "/Pages/Settings/Update.cshtml"
             // Installing is offered only when a newer version is known and no update is already
             // running. When CanInstall is false, the reason is shown in place of the button.
             if (hub.AvailableVersion != null && !hub.InProgress)
            {
                if (hub.CanInstall)
                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                    ");
            // This is the same form setup as the Check form, posted to the Install handler. Its
            // button shows the version that will be installed.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "8e5c64133a94c39ca627a2f40b886ab94559a6917f9ea38bfc3587983e8c3aed13475", async() => {
                WriteLiteral("\n                        <button class=\"primary\" type=\"submit\">Обновить до ");
                Write(hub.AvailableVersion);
                WriteLiteral("</button>\n                    ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.PageHandler = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\n");
            
            #nullable restore
#line 46 "/Pages/Settings/Update.cshtml"
                }
                else
                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                    <span class=\"sub\" style=\"align-self:center\">Здесь центр сам себя не обновляет: ");
            
            #nullable restore
#line 48 "/Pages/Settings/Update.cshtml"
                                                                                                                            Write(hub.CannotInstallReason);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\n");
            
            #nullable restore
#line 49 "/Pages/Settings/Update.cshtml"
                }
            }

#line default
#line hidden
#nullable disable

            WriteLiteral("        </div>\n    </div>\n\n    <div class=\"card pad\" style=\"margin-top:12px\">\n        <h3>Программа на компьютерах</h3>\n        <p>\n");
            
            #nullable restore
#line 56 "/Pages/Settings/Update.cshtml"
             // The program card is independent of the hub state above and reads only
             // Model.Program.
             if (Model.Program.LatestVersion is { } version)
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <span>Последняя версия DralaRex Backupper на сайте — <b>");
            
            #nullable restore
#line 58 "/Pages/Settings/Update.cshtml"
                                                              Write(version);

#line default
#line hidden
#nullable disable

            WriteLiteral("</b>. Компьютеры со старой версией отмечены\n                    в таблице машин на странице <a href=\"/Settings\">«Настройки»</a>; обновляют их кнопкой «Обновить» в окне программы.</span>\n");
            
            #nullable restore
#line 60 "/Pages/Settings/Update.cshtml"
            }
            else
            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                <span>Последняя версия программы пока неизвестна: сайт DralaRex ещё не спрашивали или он не ответил");
            
            #nullable restore
#line 62 "/Pages/Settings/Update.cshtml"
                                                                                                                // The error is appended in parentheses only when the
                                                                                                                // last check of the program version failed.
                                                                                                                Write(Model.Program.LastCheckError is { } programFailure ? " (" + programFailure + ")" : string.Empty);

#line default
#line hidden
#nullable disable

            WriteLiteral(".</span>\n");
            
            #nullable restore
#line 63 "/Pages/Settings/Update.cshtml"
            }

#line default
#line hidden
#nullable disable

            WriteLiteral("        </p>\n    </div>\n</section>\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// The injected properties below are assigned before ExecuteAsync runs. The default! value
        /// only keeps the nullable checks quiet until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<UpdateModel> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// The page must render with PageContext set. Otherwise ViewData is null and reading Model
        /// throws.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<UpdateModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<UpdateModel>)PageContext?.ViewData;
        #nullable disable
        #nullable restore
        public UpdateModel Model => ViewData.Model;

        #line default
        #line hidden
        #nullable disable
        #nullable restore
#pragma warning restore 1591
    }
}
#pragma warning restore 1591
