using System.Net;
using System.Net.Sockets;
using System.Text;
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
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var request = Serve(listener, status, answer);
        using var transport = new TelegramTransport(NullLogger<TelegramTransport>.Instance);

        var result = await TelegramDelivery.SendAsync(transport, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/",
            null, "123:secret", "1001", "Копия не сделана", TimeSpan.FromSeconds(10), NullLogger.Instance, CancellationToken.None);

        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(TimeSpan.FromSeconds(retrySeconds), result.RetryAfter);
        Assert.Contains(status.ToString(), result.Error);
        var sent = await request;
        Assert.StartsWith("POST /bot123:secret/sendMessage ", sent);
        Assert.Contains("\"chat_id\":\"1001\"", sent);
    }

    /// <summary>Answers one HTTP request with the given status and body; returns the request as read.</summary>
    private static async Task<string> Serve(TcpListener listener, int status, string body)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var received = new StringBuilder();
        var buffer = new byte[8192];
        while (true)
        {
            received.Append(Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer)));
            var text = received.ToString();
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var length = System.Text.RegularExpressions.Regex.Match(text, @"Content-Length: (\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (end >= 0 && Encoding.UTF8.GetByteCount(text[(end + 4)..]) >= (length.Success ? int.Parse(length.Groups[1].Value) : 0))
                break;
        }
        var content = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(content).ToArray());
        return received.ToString();
    }
}
