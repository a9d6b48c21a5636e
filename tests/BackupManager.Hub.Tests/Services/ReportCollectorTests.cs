/*
 * Writes one valid serialized report, one unparseable report file and a zip into a local reports
 * folder. It then calls the collector's private CollectFolderAsync by reflection and checks that
 * one report is saved and the bad file is renamed with a suffix and recorded as rejected. The zip
 * must be left as it was.
 */
using System.Reflection;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Services;

namespace BackupManager.Hub.Tests;

public sealed class ReportCollectorTests
{
    /// <summary>
    /// Collecting stops at the licence check, and a fresh Hub has no licence; so the test begins
    /// behind it, at the collector's own round over one reports folder.
    /// </summary>
    [Fact]
    public async Task ReportsAreTakenFromALocalFolderAndAMalformedFileIsSetAside()
    {
        await using var hub = new TestHub();
        var root = Path.Combine(hub.Paths.DataDirectory, "storage");
        var reports = Directory.CreateDirectory(Path.Combine(root, "office", "reports")).FullName;
        var report = hub.Report(TimeSpan.FromHours(1));
        await File.WriteAllTextAsync(Path.Combine(reports, "pc-1.report.json"), BackupJson.Serialize(report));
        await File.WriteAllTextAsync(Path.Combine(reports, "pc-2.report.json"), "{ это не отчёт");
        await File.WriteAllTextAsync(Path.Combine(reports, "archive.zip"), "копия");

        await using var provider = await hub.Storages.CreateAsync(
            new StorageTarget { Kind = StorageKind.LocalDirectory, Host = root }, CancellationToken.None);
        // Reflection ties the test to the private method's name and to its eight arguments in this
        // order. A change to either makes the lookup or Invoke fail at run time, not at build
        // time.
        var collectFolder = typeof(ReportCollector).GetMethod("CollectFolderAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var (collected, rejected) = await (Task<(int, int)>)collectFolder.Invoke(hub.Collector(),
            [provider, "main", "/office/reports", HubSettings.Default, null, null, null, CancellationToken.None])!;

        Assert.Equal((1, 1), (collected, rejected));
        var saved = Assert.Single(await hub.Repository.GetReportsAsync(null, null, false, 0, 10, CancellationToken.None));
        Assert.Equal(report.ReportId.ToString("D"), saved.ReportId);
        // The parsed report's file is gone from the folder, the bad one keeps its name plus a
        // suffix, and the zip is untouched.
        Assert.Equal(["archive.zip", "pc-2.report.json.неразобран"], Directory.GetFiles(reports).Select(Path.GetFileName).Order());
        var setAside = Assert.Single(await hub.Repository.GetRejectedAsync(10, CancellationToken.None));
        Assert.Contains("не разобран", setAside.Reason);
    }
}
