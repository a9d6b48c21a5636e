/*
 * Drives HubSelfBackupService directly, without its worker, over a TestHub whose main storage is a
 * folder inside the data folder. The tests cover when a scheduled copy becomes due and how a
 * failed run pushes the next try back. They also check that a failure is sent to administrators
 * only under NotifyOnFailure, and that a copy without a password leaves out the key file, so its
 * secrets can't be read in another data folder. The last test checks that a file changed during a
 * full copy goes into the next incremental.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BackupManager.Core.Model;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Services;
using BackupManager.Infrastructure.Archive;
using BackupManager.Infrastructure.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class HubSelfBackupScheduleTests
{
    /// <summary>
    /// Builds the service from the hub's own repositories, secret store and notifier. An optional
    /// clock replaces the hub's ManualClock, as TickingClock does for the incremental test.
    /// </summary>
    private static HubSelfBackupService Backups(TestHub hub, TimeProvider? clock = null) => new(hub.Paths, hub.Database, hub.Settings, hub.Storages,
        new ZipArchiveWriter(NullLogger<ZipArchiveWriter>.Instance, 1 << 20), hub.Secrets, hub.Notifier, clock ?? hub.Clock,
        NullLogger<HubSelfBackupService>.Instance);

    /// <summary>Makes a folder in the data folder the main storage; returns the folder.</summary>
    private static async Task<string> FolderStorageAsync(TestHub hub, HubSelfBackupSettings? selfBackup = null)
    {
        // The kind is SmbNetworkShare, but Host is a plain local path. The later tests find the
        // zip files in that folder, so copies are written straight there.
        var store = Directory.CreateDirectory(Path.Combine(hub.Paths.DataDirectory, "store")).FullName;
        await hub.Settings.SaveAsync(HubSettings.Default with
        {
            Storage = HubStorageSettings.Default with { Kind = StorageKind.SmbNetworkShare, Host = store },
            SelfBackup = selfBackup ?? HubSelfBackupSettings.Default,
        });
        return store;
    }

    /// <summary>A clock a minute further on at every reading, so a copy ends later than it starts.</summary>
    private sealed class TickingClock(DateTimeOffset start) : TimeProvider
    {
        /// <summary>
        /// Each reading adds a minute to the captured start and returns it, so no two readings
        /// within one run are equal.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => start = start.AddMinutes(1);
    }

    /// <summary>What <see cref="HubSelfBackupWorker"/> asks on every round: a copy is due once the scheduled moment passed.</summary>
    [Fact]
    public async Task ACopyIsDueOnlyAfterTheScheduledMomentAndAFailureWaitsAnHour()
    {
        await using var hub = new TestHub();
        await FolderStorageAsync(hub, HubSelfBackupSettings.Default with { Enabled = true, Day = DayOfWeek.Monday, TimeOfDay = TimeSpan.FromHours(2) });
        var backups = Backups(hub);
        DateTimeOffset Monday(int week, int hour, int minute = 0)
        {
            // Week 0 is the base day at the given local hour, and each further week adds seven
            // days. The offset is the local zone's offset at that local time, so the moment stays
            // correct across daylight-saving changes.
            var local = new DateTime(2026, 12, 14 + 7 * week, hour, minute, 0);
            return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        }

        // At 03:00, an hour after the 02:00 slot, a copy is due. Once it has run, nothing is due
        // until the next week's slot.
        hub.Clock.Now = Monday(0, 3);
        Assert.True(await backups.IsDueAsync(default));
        await backups.RunAsync(false, default);
        Assert.False(await backups.IsDueAsync(default));
        // One minute before next week's 02:00 nothing is due; at exactly 02:00 it is.
        hub.Clock.Now = Monday(1, 1, 59);
        Assert.False(await backups.IsDueAsync(default));
        hub.Clock.Now = Monday(1, 2);
        Assert.True(await backups.IsDueAsync(default));

        // Protected by a password that was never saved: the run fails and records why.
        var settings = await hub.Settings.GetAsync();
        await hub.Settings.SaveAsync(settings with { SelfBackup = settings.SelfBackup with { PasswordProtected = true } });
        // The failure happens with the clock still at 02:00, so the hour's wait runs to 03:00:
        // 02:59 is not due and 03:01 is.
        await Assert.ThrowsAnyAsync<Exception>(() => backups.RunAsync(false, default));
        hub.Clock.Now = Monday(1, 2, 59);
        Assert.False(await backups.IsDueAsync(default));
        hub.Clock.Now = Monday(1, 3, 1);
        Assert.True(await backups.IsDueAsync(default));
    }

    [Fact]
    public async Task AFailedCopyIsAnnouncedToTheAdministratorsOnlyWhenTheSwitchIsOn()
    {
        await using var hub = new TestHub();
        await using var api = await BotApiStandIn.StartAsync();
        var settings = await hub.TelegramToAsync(api);
        var backups = Backups(hub);

        // The main storage is not set up, so every copy fails.
        await hub.Settings.SaveAsync(settings with { SelfBackup = settings.SelfBackup with { NotifyOnFailure = false } });
        // With NotifyOnFailure off the run still throws, but nothing reaches the Bot API.
        await Assert.ThrowsAnyAsync<Exception>(() => backups.RunAsync(false, default));
        Assert.Empty(api.Texts());

        // The default SelfBackup settings have the switch on, as the single message shows, so
        // saving the original settings back turns it on again.
        await hub.Settings.SaveAsync(settings);
        await Assert.ThrowsAnyAsync<Exception>(() => backups.RunAsync(false, default));
        Assert.StartsWith("❌ Копию центра сделать не удалось: ", Assert.Single(api.Texts()));
    }

    [Fact]
    public async Task ACopyWithoutAPasswordCarriesNoKeyThatOpensItsSecrets()
    {
        await using var hub = new TestHub();
        var store = await FolderStorageAsync(hub);
        await hub.Secrets.SetAsync("hub.test", "storage-password-1", default);
        // RunAsync(true) makes a full copy, and exactly one zip is expected anywhere under the
        // store.
        await Backups(hub).RunAsync(true, default);

        // The copied secret files, put into another Hub's data folder, can't be read there.
        var elsewhere = new HubPaths(Path.Combine(hub.Paths.DataDirectory, "elsewhere")).EnsureCreated();
        using (var zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(store, "*.zip", SearchOption.AllDirectories))))
        {
            var secrets = zip.Entries.Where(e => e.FullName.StartsWith("hub/secrets/")).ToList();
            Assert.NotEmpty(secrets);
            // The zip must hold files under hub/secrets/ but not store.key. Only the secret files
            // are placed in the second folder, so its FileSecretStore lacks the key they were
            // written with.
            Assert.DoesNotContain(zip.Entries, e => e.Name == "store.key");
            secrets.ForEach(e => e.ExtractToFile(Path.Combine(elsewhere.SecretsDirectory, e.Name)));
        }
        var elsewhereStore = new FileSecretStore(new HubAppPaths(elsewhere), NullLogger<FileSecretStore>.Instance);
        await Assert.ThrowsAnyAsync<CryptographicException>(() => elsewhereStore.GetAsync("hub.test", default));
        // The original store still reads its value, so the run left the hub's own key in place.
        Assert.Equal("storage-password-1", await hub.Secrets.GetAsync("hub.test", default));
    }

    [Fact]
    public async Task AFileChangedWhileACopyIsMadeIsTakenByTheNextIncremental()
    {
        await using var hub = new TestHub();
        var store = await FolderStorageAsync(hub);
        // Only this service gets the ticking clock, so the full run's start and its record fall at
        // different minutes.
        var backups = Backups(hub, new TickingClock(DateTimeOffset.UtcNow));
        await backups.RunAsync(true, default);

        // The settings file changed after the full copy started and before it was recorded.
        var started = (await backups.GetStateAsync(default)).LastAttemptUtc!.Value;
        File.SetLastWriteTimeUtc(Path.Combine(hub.Paths.ConfigDirectory, "hub.json"), started.UtcDateTime.AddSeconds(1));
        await backups.RunAsync(false, default);
        // The first incremental after the full copy is the single zip whose name ends in _inc1,
        // and it has to contain hub.json.
        using var zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(store, "*_inc1.zip", SearchOption.AllDirectories)));
        Assert.Contains(zip.Entries, e => e.FullName == "hub/config/hub.json");
    }
}
