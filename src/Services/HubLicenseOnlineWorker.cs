/*
 * Runs a hosted loop that waits briefly after start-up, then repeatedly asks HubLicenseService for
 * a non-forced online license sync and pauses between attempts. A failed sync is logged and
 * retried on the next pass, while cancelling the host token ends the loop at whichever await it
 * interrupts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// Фоновая сверка лицензии центра с сервисом лицензий: раз в пять минут
/// вызывает <see cref="HubLicenseService.SyncOnlineAsync"/>.
/// </summary>
public sealed class HubLicenseOnlineWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The first sync happens about 30 seconds after start, and each later one follows the previous
    /// sync by the interval.
    /// </summary>
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(30);

    private readonly HubLicenseService _license;
    private readonly ILogger<HubLicenseOnlineWorker> _logger;

    public HubLicenseOnlineWorker(HubLicenseService license, ILogger<HubLicenseOnlineWorker> logger)
    {
        _license = license;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Дать хосту подняться перед первой сверкой.
        try { await Task.Delay(StartDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // A cancellation not caused by the host stopping falls to the general handler, so it
            // is logged and the loop keeps going.
            try { await _license.SyncOnlineAsync(force: false, stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Сбой сверки не останавливает цикл.
                _logger.LogError(ex, "Связь с сервисом лицензий не удалась, повтор через {Minutes} мин", Interval.TotalMinutes);
            }

            // The delay starts only after the sync finishes, so attempts are five minutes plus the
            // sync's duration apart.
            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
