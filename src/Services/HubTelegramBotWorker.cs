using BackupManager.Hub.Configuration;
using BackupManager.Hub.Web;
using Microsoft.Extensions.Hosting;

namespace BackupManager.Hub.Services;

/// <summary>
/// Единственный потребитель обновлений бота Telegram: пока канал включён и токен сохранён, ждёт
/// новых сообщений долгим опросом (<see cref="HubTelegramBot.PollOnceAsync"/>) и держит меню команд.
/// Сбой виден на странице уведомлений через <see cref="HubTelegramBot.Health"/>.
/// </summary>
public sealed class HubTelegramBotWorker(
    HubTelegramBot bot,
    HubSettingsRepository settings,
    TimeProvider timeProvider,
    ILogger<HubTelegramBotWorker> logger) : BackgroundService
{
    /// <summary>How long Telegram holds one getUpdates open.</summary>
    private static readonly TimeSpan LongPoll = TimeSpan.FromSeconds(25);

    /// <summary>The pause while the bot is off, and after a failure.</summary>
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var pause = Idle;
            try
            {
                var current = await settings.GetAsync(stoppingToken);
                var token = current.Telegram.Enabled ? await bot.GetTokenAsync(current, stoppingToken) : null;
                if (token is not null)
                {
                    try { await bot.EnsureMenuAsync(current, token, stoppingToken); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        logger.LogWarning("Меню команд бота не выставлено, повтор при следующем опросе: {Error}", HubFormat.Explain(ex));
                    }

                    await bot.PollOnceAsync(current, token, LongPoll, stoppingToken);
                    pause = TimeSpan.Zero;
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                bot.Health.Failed(HubFormat.Explain(ex), timeProvider.GetUtcNow());
                logger.LogError(ex, "Опрос бота Telegram не удался, повтор через {Seconds} с", Idle.TotalSeconds);
            }

            if (pause <= TimeSpan.Zero)
            {
                continue;
            }
            try { await Task.Delay(pause, timeProvider, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
