using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Tests;

/// <summary>
/// Stands for the Telegram Bot API on 127.0.0.1 at a free port: records every
/// <c>POST /bot{token}/{method}</c> and answers with what the test sets in <see cref="Answer"/>.
/// </summary>
public sealed class BotApiStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private BotApiStandIn(WebApplication app) => _app = app;

    public ConcurrentQueue<(string Method, JsonElement Body)> Calls { get; } = new();

    /// <summary>HTTP status and JSON for a method; by default every call succeeds.</summary>
    public Func<string, (int Status, string Json)> Answer { get; set; } = _ => (200, """{"ok":true,"result":true}""");

    public string BaseUrl => _app.Urls.First();

    public IEnumerable<string> Texts(string method = "sendMessage") =>
        Calls.Where(c => c.Method == method).Select(c => c.Body.GetProperty("text").GetString()!);

    public static async Task<BotApiStandIn> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        var standIn = new BotApiStandIn(app);
        app.MapPost("/bot{token}/{method}", async (string method, HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            standIn.Calls.Enqueue((method, body.RootElement.Clone()));
            var (status, json) = standIn.Answer(method);
            return Results.Content(json, "application/json", statusCode: status);
        });
        await app.StartAsync();
        return standIn;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
