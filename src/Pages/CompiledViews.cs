// The views below are kept in their compiled form; these lines register them with Razor.
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(BackupManager.Hub.Pages.Settings.Pages_Settings_Update), "mvc.1.0.razor-page", "/Pages/Settings/Update.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(BackupManager.Hub.Pages.Shared.Pages_Shared__DigestGroup), "mvc.1.0.view", "/Pages/Shared/_DigestGroup.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(BackupManager.Hub.Pages.Shared.Pages_Shared__DigestMachine), "mvc.1.0.view", "/Pages/Shared/_DigestMachine.cshtml")]
[assembly: Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItem(typeof(BackupManager.Hub.Pages.Shared.Pages_Shared__DigestStorage), "mvc.1.0.view", "/Pages/Shared/_DigestStorage.cshtml")]
