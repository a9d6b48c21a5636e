using BackupManager.Core;
using BackupManager.Core.Model;
using BackupManager.Hub.Web;

namespace BackupManager.Hub.Tests;

public sealed class OverviewDigestTests
{
    [Fact]
    public void AFailedMachineIsAmongTheProblems()
    {
        var now = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
        CalendarReport Report(string machine, BackupStatus status, int hoursAgo) => new()
        {
            ReportId = Guid.NewGuid().ToString("D"), ClientKey = "acme", ClientName = "Acme", MachineName = machine,
            CreatedAtUtc = now.AddHours(-hoursAgo), Kind = ReportKind.Snapshot, Status = status, JobName = "Документы",
            ErrorMessage = status == BackupStatus.Failed ? "Хранилище недоступно" : null,
        };
        var reports = new[]
        {
            Report("PC1", BackupStatus.Verified, 30), Report("PC1", BackupStatus.Failed, 2),
            Report("PC2", BackupStatus.Verified, 3),
        };
        var calendar = OverviewCalendar.Build(reports, new Dictionary<(string, string), string?>(), now,
            TimeZoneInfo.Utc, 30, TimeSpan.FromHours(26));

        var digest = OverviewDigest.Build(calendar, reports, [], new Dictionary<string, long>(),
            new HashSet<string> { "acme" }, now, []);

        var problem = Assert.Single(digest.Items);
        Assert.Equal(DigestItemKind.Missing, problem.Kind);
        Assert.True(problem.IsFailure);
        Assert.Equal("PC1", Assert.Single(problem.Machines).Machine.MachineName);
        Assert.Equal((2, 1, 0, 1), (digest.MachineCount, digest.FailedMachines, digest.SilentMachines, digest.ProblemCount));
        Assert.Equal(new DigestFavorite("Acme", true), Assert.Single(digest.Favorites));
        Assert.Equal(1, digest.ProvenLastDay);
    }
}
