using BackupManager.Core.Model;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Services;
using BackupManager.Infrastructure.Archive;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class HubSelfBackupScheduleTests
{
    /// <summary>What <see cref="HubSelfBackupWorker"/> asks on every round: a copy is due once the scheduled moment passed.</summary>
    [Fact]
    public async Task ACopyIsDueOnlyAfterTheScheduledMomentAndAFailureWaitsAnHour()
    {
        await using var hub = new TestHub();
        var store = Directory.CreateDirectory(Path.Combine(hub.Paths.DataDirectory, "store")).FullName;
        await hub.Settings.SaveAsync(HubSettings.Default with
        {
            Storage = HubStorageSettings.Default with { Kind = StorageKind.SmbNetworkShare, Host = store },
            SelfBackup = HubSelfBackupSettings.Default with { Enabled = true, Day = DayOfWeek.Monday, TimeOfDay = TimeSpan.FromHours(2) },
        });
        var backups = new HubSelfBackupService(hub.Paths, hub.Database, hub.Settings, hub.Storages,
            new ZipArchiveWriter(NullLogger<ZipArchiveWriter>.Instance, 1 << 20), hub.Secrets, hub.Notifier, hub.Clock,
            NullLogger<HubSelfBackupService>.Instance);
        DateTimeOffset Monday(int week, int hour, int minute = 0)
        {
            var local = new DateTime(2026, 12, 14 + 7 * week, hour, minute, 0);
            return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        }

        hub.Clock.Now = Monday(0, 3);
        Assert.True(await backups.IsDueAsync(default));
        await backups.RunAsync(false, default);
        Assert.False(await backups.IsDueAsync(default));
        hub.Clock.Now = Monday(1, 1, 59);
        Assert.False(await backups.IsDueAsync(default));
        hub.Clock.Now = Monday(1, 2);
        Assert.True(await backups.IsDueAsync(default));

        // Protected by a password that was never saved: the run fails and records why.
        var settings = await hub.Settings.GetAsync();
        await hub.Settings.SaveAsync(settings with { SelfBackup = settings.SelfBackup with { PasswordProtected = true } });
        await Assert.ThrowsAnyAsync<Exception>(() => backups.RunAsync(false, default));
        hub.Clock.Now = Monday(1, 2, 59);
        Assert.False(await backups.IsDueAsync(default));
        hub.Clock.Now = Monday(1, 3, 1);
        Assert.True(await backups.IsDueAsync(default));
    }
}
