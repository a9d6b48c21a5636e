/*
 * Builds the Hub's services by hand over a new temporary data folder. They share one ManualClock,
 * one SQLite database, one file secret store and one settings file, so tests can set time and
 * settings and then call the collector, polling worker, notifier and licence service directly.
 * Collector and Worker return new instances on each call, built over that same shared state.
 * TelegramToAsync and Report seed the token, recipient, settings and reports the notification
 * tests expect, and DisposeAsync removes the whole folder.
 */
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Notifications;
using BackupManager.Hub.Security;
using BackupManager.Hub.Services;
using BackupManager.Infrastructure.Licensing;
using BackupManager.Infrastructure.Notifications;
using BackupManager.Infrastructure.Security;
using BackupManager.Infrastructure.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

/// <summary>The Hub's services over a temporary data folder, the real database and a manual clock.</summary>
public sealed class TestHub : IAsyncDisposable
{
    public TestHub()
    {
        Paths = new HubPaths(Directory.CreateTempSubdirectory("hub-test-").FullName).EnsureCreated();
        Database = new HubDatabase(Paths, NullLogger<HubDatabase>.Instance);
        // Clock and Transport come from property initializers, which run before the constructor
        // body, so both are already set when passed here.
        Repository = new HubRepository(Database, Clock);
        Bots = new HubBotRepository(Database, Clock);
        Secrets = new FileSecretStore(new HubAppPaths(Paths), NullLogger<FileSecretStore>.Instance);
        Settings = new HubSettingsRepository(Paths, NullLogger<HubSettingsRepository>.Instance);
        Notifier = new HubNotifier(Settings, Repository, Secrets, Transport,
            new MaxBotClient(NullLogger<MaxBotClient>.Instance), new SmtpMailSender(NullLogger<SmtpMailSender>.Instance),
            Clock, NullLogger<HubNotifier>.Instance);
        Authority = new HubCertificateAuthority(Paths, Secrets, Clock, NullLogger<HubCertificateAuthority>.Instance);
        License = new HubLicenseService(Paths, Secrets, new SystemHardwareFacts(), Authority, LicenseTrust.DralaRex,
            Clock, NullLogger<HubLicenseService>.Instance);
    }

    /// <summary>
    /// The clock starts at the real current time. Tests move it forward by assigning Now.
    /// </summary>
    public ManualClock Clock { get; } = new(DateTimeOffset.UtcNow);
    public HubPaths Paths { get; }
    public HubDatabase Database { get; }
    public HubRepository Repository { get; }
    public HubBotRepository Bots { get; }
    public FileSecretStore Secrets { get; }
    public HubSettingsRepository Settings { get; }
    public TelegramTransport Transport { get; } = new(NullLogger<TelegramTransport>.Instance);
    public HubNotifier Notifier { get; }
    public HubCertificateAuthority Authority { get; }
    public HubLicenseService License { get; }

    /// <summary>
    /// Each read builds a new factory over the hub's secret store.
    /// </summary>
    public StorageProviderFactory Storages => new(Secrets, new WindowsNetworkShareConnector(), NullLoggerFactory.Instance);

    public ReportCollector Collector() => new(Storages, Settings, Repository, Notifier, Authority, License,
        new LicenseGrantPublisher(Repository, Authority, Clock, NullLogger<LicenseGrantPublisher>.Instance),
        Clock, NullLogger<ReportCollector>.Instance);

    /// <summary>
    /// Each worker gets its own collector and a fresh CollectTrigger, while sharing the hub's
    /// repository, settings and clock.
    /// </summary>
    public ReportPollingWorker Worker() => new(Collector(), Settings, Repository, Notifier, License,
        new HubLicenseWarnings(Bots), new CollectTrigger(),
        new ConnectionGuard(Settings, Clock, NullLogger<ConnectionGuard>.Instance), Clock, NullLogger<ReportPollingWorker>.Instance);

    /// <summary>Telegram on, pointed at the stand-in, with a saved token and one recipient for all clients.</summary>
    public async Task<HubSettings> TelegramToAsync(BotApiStandIn api, string chatId = "42")
    {
        await Secrets.SetAsync(HubTelegramSettings.Default.BotTokenSecretId, "TOKEN", CancellationToken.None);
        await Repository.SaveRecipientAsync(HubChannel.Telegram, chatId, "Администратор", null, "", true, CancellationToken.None);
        var settings = HubSettings.Default with
        {
            Telegram = HubTelegramSettings.Default with { Enabled = true, ApiBaseUrl = api.BaseUrl },
        };
        // The settings are both saved and returned, so callers can copy the result with `with` and
        // save it again.
        await Settings.SaveAsync(settings);
        return settings;
    }

    /// <summary>A report from «Ромашка» made <paramref name="age"/> ago.</summary>
    public BackupReport Report(TimeSpan age, BackupStatus status = BackupStatus.Success) => new()
    {
        ReportId = Guid.NewGuid(),
        CreatedAtUtc = Clock.Now - age,
        Kind = ReportKind.BackupRun,
        ClientName = "Ромашка",
        MachineName = "PC-1",
        JobName = "Бухгалтерия",
        Status = status,
        StoredBytes = 0,
        ErrorMessage = status == BackupStatus.Failed ? "диск переполнен" : null,
    };

    public async ValueTask DisposeAsync()
    {
        Transport.Dispose();
        // Pooled SQLite connections keep the database file open, and clearing the pools first lets
        // the data folder be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Paths.DataDirectory, true);
        await Task.CompletedTask;
    }
}
