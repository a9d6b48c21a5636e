using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// Фоновая проверка новых версий центра: через минуту после запуска и затем раз в десять
/// минут. Сбой отдельной проверки службу не останавливает.
/// </summary>
public sealed class HubUpdateWorker : BackgroundService
{
    private static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Tick = TimeSpan.FromMinutes(10);

    private readonly HubUpdates _updates;
    private readonly ILogger<HubUpdateWorker> _logger;

    public HubUpdateWorker(HubUpdates updates, ILogger<HubUpdateWorker> logger)
    {
        _updates = updates;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Stopping the host during this first minute throws into the outer catch, so the
            // service ends quietly before any check runs.
            await Task.Delay(StartDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await _updates.CheckAsync(force: false, stoppingToken);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // Сетевой сбой или сайт недоступен — проверка повторится на следующем тике, служба жива.
                    _logger.LogError(error, "Проверка новых версий сорвалась, следующая попытка через {Tick}", Tick);
                }
                // The pause follows every pass, failed or not, so checks start at most once per
                // Tick; a cancellation here also leaves through the outer catch.
                await Task.Delay(Tick, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
