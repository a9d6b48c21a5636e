using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Security;
using BackupManager.Hub.Web;
using Microsoft.Extensions.Hosting;

namespace BackupManager.Hub.Services;

/// <summary>
/// Фоновый опрос хранилищ: забирает отчёты каждые <see cref="HubSettings.PollInterval"/> и сразу,
/// когда <see cref="CollectTrigger"/> будит; сообщает о долгом сбое забора и о молчащих клиентах,
/// раз в час — о лицензии центра, раз в сутки чистит старые отчёты, и каждый круг повторяет
/// неотправленные сообщения и передаёт администраторам тревогу сторожа порта.
/// </summary>
public sealed class ReportPollingWorker(
    ReportCollector collector,
    HubSettingsRepository settings,
    HubRepository repository,
    HubNotifier notifier,
    HubLicenseService license,
    HubLicenseWarnings licenseWarnings,
    CollectTrigger trigger,
    ConnectionGuard guard,
    TimeProvider timeProvider,
    ILogger<ReportPollingWorker> logger) : BackgroundService
{
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan MinimalInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan LicenseInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan RetentionInterval = TimeSpan.FromDays(1);

    private readonly CollectHealth _health = new(timeProvider);
    private DateTimeOffset? _licenseCheckedUtc;
    private DateTimeOffset? _purgedUtc;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(StartDelay, timeProvider, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            var interval = HubSettings.Default.PollInterval;
            try
            {
                var current = await settings.GetAsync(stoppingToken);
                interval = current.PollInterval;
                await RunRoundAsync(current, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                logger.LogError(ex, "Круг опроса хранилищ не выполнен, следующий через {Interval}", interval);
            }

            // A wake from the direct inbox or the "collect now" button starts the next round at once.
            try { await trigger.WaitAsync(interval < MinimalInterval ? MinimalInterval : interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One round; each step fails on its own and does not stop the ones after it.</summary>
    internal async Task RunRoundAsync(HubSettings current, CancellationToken cancellationToken)
    {
        CollectResult? result = null;
        await StepAsync("Забор отчётов", async () =>
        {
            string? alarm;
            try
            {
                result = await collector.CollectDetailedAsync(cancellationToken);
                alarm = _health.Observe(result);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Отчёты с хранилищ не забраны");
                alarm = _health.Failed(HubFormat.Explain(ex));
            }
            if (alarm is not null)
            {
                await notifier.AnnounceAsync(alarm, current, cancellationToken);
            }
        }, cancellationToken);

        // Silence is judged only after a round that really looked at the storages: with the licence
        // stopped or no storage set, every client would look silent.
        if (result is { Problem: null })
        {
            await StepAsync("Проверка молчащих клиентов", () => AlertSilenceAsync(current, cancellationToken), cancellationToken);
        }

        var now = timeProvider.GetUtcNow();
        if (_purgedUtc is not { } purged || now - purged >= RetentionInterval)
        {
            await StepAsync("Очистка старых отчётов", async () =>
            {
                _purgedUtc = now;
                var deleted = await repository.PurgeOldReportsAsync(current.ReportRetention, cancellationToken);
                if (deleted > 0)
                {
                    logger.LogInformation("Удалено отчётов старше {Days} дн.: {Count}", (int)current.ReportRetention.TotalDays, deleted);
                }
            }, cancellationToken);
        }

        if (_licenseCheckedUtc is not { } checkedAt || now - checkedAt >= LicenseInterval)
        {
            await StepAsync("Предупреждения о лицензии", async () =>
            {
                _licenseCheckedUtc = now;
                await AlertLicenseAsync(current, cancellationToken);
            }, cancellationToken);
        }

        await StepAsync("Тревога сторожа порта", async () =>
        {
            guard.Forget(current.Network.Guard);
            if (guard.TakeAlarm(current.Network.Guard) is { } alarm)
            {
                await notifier.AnnounceAsync(alarm, current, cancellationToken);
            }
        }, cancellationToken);

        await StepAsync("Повтор неотправленных сообщений", () => notifier.RetryQueuedAsync(current, cancellationToken), cancellationToken);
    }

    /// <summary>Each silent client once per silence (the repository marks it).</summary>
    internal async Task AlertSilenceAsync(HubSettings current, CancellationToken cancellationToken)
    {
        var silent = await repository.TakeSilentClientsAsync(current.SilenceAlarm, cancellationToken);
        if (silent.Count > 0)
        {
            await notifier.NotifyAboutSilenceAsync(silent, current, cancellationToken);
        }
    }

    /// <summary>The end of the licence by its thresholds in days, and changes of its stage.</summary>
    private async Task AlertLicenseAsync(HubSettings current, CancellationToken cancellationToken)
    {
        if (await license.TryGetStatusAsync(cancellationToken) is { } status
            && await licenseWarnings.TakeAsync(status, current.LicenseWarningDays, cancellationToken) is { } warning)
        {
            await notifier.NotifyAboutLicenseAsync(warning.Text, current, cancellationToken);
            await licenseWarnings.MarkSentAsync(warning.Key, cancellationToken);
        }

        if (await license.TakeNoticeAsync(cancellationToken) is { } notice)
        {
            await notifier.NotifyAboutLicenseAsync(notice, current, cancellationToken);
        }
    }

    private async Task StepAsync(string what, Func<Task> step, CancellationToken cancellationToken)
    {
        try
        {
            await step();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogError(ex, "{Step}: не выполнено, повтор в следующий круг", what);
        }
    }
}
