/*
 * Runs as a hosted background loop: after a two-minute start delay, it checks every ten minutes
 * whether HubSelfBackupService has a hub backup due and, if so, runs it.
 */
using Microsoft.Extensions.Hosting;

namespace BackupManager.Hub.Services;

public sealed class HubSelfBackupWorker : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(2);

    private readonly HubSelfBackupService _backups;
    private readonly ILogger<HubSelfBackupWorker> _logger;

    public HubSelfBackupWorker(HubSelfBackupService backups, ILogger<HubSelfBackupWorker> logger)
    {
        _backups = backups;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Shutdown during the start delay ends the worker before any check runs.
        try { await Task.Delay(StartDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Only a cancellation caused by shutdown ends the loop; any other exception,
                // including other cancellations, is logged as a warning and retried at the next
                // check.
                if (await _backups.IsDueAsync(stoppingToken))
                {
                    _logger.LogInformation("Наступил срок копии центра");
                    await _backups.RunAsync(false, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Копия центра не сделана, следующая попытка позже"); }

            // The wait starts after each check finishes, so a long backup delays the next check
            // instead of overlapping it.
            try { await Task.Delay(CheckInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
