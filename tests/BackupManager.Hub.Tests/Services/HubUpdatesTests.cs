/*
 * Runs HubUpdates over a temporary folder, a fixed ManualClock and an in-memory IUpdateSource that
 * counts its calls. One check reads both the hub and the program manifests. A second unforced
 * check at the same clock time does not call the source again, and a new HubUpdates over the same
 * folder still reports the found version without any check of its own.
 */
using BackupManager.Core.Updates;
using BackupManager.Hub.Data;
using BackupManager.Hub.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class HubUpdatesTests
{
    [Fact]
    public async Task ACheckFindsANewerVersionAtMostHourlyAndKeepsItOverARestart()
    {
        var folder = Directory.CreateTempSubdirectory("hub-updates-");
        try
        {
            var source = new LocalSource();
            var clock = new ManualClock(new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero));
            var updates = HubUpdates.Create(new HubPaths(folder.FullName), source, UpdateTrust.DralaRex, clock, NullLoggerFactory.Instance);

            await updates.CheckAsync(force: false, CancellationToken.None);

            var hub = updates.Hub.Current;
            Assert.Equal("99.1.0", hub.AvailableVersion);
            Assert.Equal(new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero), hub.AvailableReleaseDate);
            Assert.Null(hub.LastCheckError);
            Assert.Equal("7.2.0", updates.Program.Current.LatestVersion);

            await updates.CheckAsync(force: false, CancellationToken.None);
            // The first check made one call per product. The second check, within the same hour,
            // is skipped, so the count stays at two.
            Assert.Equal(2, source.Calls);
            var restarted = HubUpdates.Create(new HubPaths(folder.FullName), source, UpdateTrust.DralaRex, clock, NullLoggerFactory.Instance);
            Assert.Equal("99.1.0", restarted.Hub.Current.AvailableVersion);
        }
        finally
        {
            folder.Delete(recursive: true);
        }
    }

    private sealed class LocalSource : IUpdateSource
    {
        public int Calls;

        public Task<string> GetManifestAsync(string product, CancellationToken cancellationToken)
        {
            Calls++;
            // The hub manifest carries version, release date, file, hash and signature, while the
            // other product's manifest has only a version, which surfaces as LatestVersion.
            return Task.FromResult(product == "hub"
                ? """{"version": "99.1.0", "releaseDate": "2026-03-01T00:00:00Z", "file": "hub-99.1.0.zip", "sha256": "", "signature": "AAAA"}"""
                : """{"version": "7.2.0"}""");
        }
    }
}
