/*
 * Checks how TelegramDelivery turns an error answer from a local bot API into a result: a 429
 * becomes RetryLater with the answer's retry delay, a 403 a plain failure, and a non-JSON 502
 * RetryLater with no delay. Every result's error text carries the status code.
 */
using BackupManager.Hub.Notifications;
using BackupManager.Infrastructure.Notifications;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class TelegramTransportTests
{
    [Theory]
    [InlineData(429, """{"ok":false,"error_code":429,"description":"Too Many Requests: retry after 17"}""", DeliveryOutcome.RetryLater, 17)]
    [InlineData(403, """{"ok":false,"error_code":403,"description":"Forbidden: bot was blocked by the user"}""", DeliveryOutcome.Failed, 0)]
    [InlineData(502, "<html>Bad Gateway</html>", DeliveryOutcome.RetryLater, 0)]
    public async Task AnErrorAnswerBecomesTheFailureCallersHandle(int status, string answer, DeliveryOutcome outcome, int retrySeconds)
    {
        await using var api = await BotApiStandIn.StartAsync();
        api.Answer = _ => (status, answer);
        using var transport = new TelegramTransport(NullLogger<TelegramTransport>.Instance);

        var result = await TelegramDelivery.SendAsync(transport, api.BaseUrl,
            null, "123:secret", "1001", "Копия не сделана", TimeSpan.FromSeconds(10), NullLogger.Instance, CancellationToken.None);

        Assert.Equal(outcome, result.Outcome);
        // The delay is 17 seconds for the 429 and zero where the answer gives none.
        Assert.Equal(TimeSpan.FromSeconds(retrySeconds), result.RetryAfter);
        Assert.Contains(status.ToString(), result.Error);
        // Exactly one call reaches the API, so SendAsync does not retry an error answer itself.
        var (method, body) = Assert.Single(api.Calls);
        Assert.Equal(("sendMessage", "1001"), (method, body.GetProperty("chat_id").GetString()));
    }
}
