using System.Net;
using BackupManager.Core.Model;
using BackupManager.Hub.Data;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

/// <summary>One Hub of its own (its settings change), signed in, with reports seeded in its database.</summary>
public sealed class BrowsingHub : IAsyncLifetime
{
    internal HubApp App { get; } = new();
    public HttpClient Client { get; private set; } = null!;
    public HubRepository Repository { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        (Client, _) = await App.SignedInAsync();
        var paths = new HubPaths(App.DataDirectory);
        Repository = new HubRepository(new HubDatabase(paths, NullLogger<HubDatabase>.Instance), TimeProvider.System);
    }

    /// <summary>Ten days of copies of one job; the newest one <paramref name="failed"/> or not.</summary>
    public async Task SeedAsync(string client, string machine, string job, bool failed = false,
        ReportKind kind = ReportKind.Snapshot, string? storage = null)
    {
        for (var day = 0; day < 10; day++)
        {
            await Repository.SaveReportAsync(new BackupReport
            {
                ReportId = Guid.NewGuid(),
                CreatedAtUtc = DateTimeOffset.UtcNow.AddDays(-day).AddHours(-1),
                Kind = kind,
                ClientName = client,
                MachineName = machine,
                JobName = job,
                Status = failed && day == 0 ? BackupStatus.Failed : kind == ReportKind.Snapshot ? BackupStatus.Verified : BackupStatus.Success,
                ErrorMessage = failed && day == 0 ? "Диск переполнен" : null,
                StoredBytes = storage is null ? 0 : 5_000_000_000L,
                StorageHost = storage,
            }, CancellationToken.None);
        }
    }

    /// <summary>A page or fragment with its entities decoded.</summary>
    public async Task<string> TextAsync(string address)
    {
        var response = await Client.GetAsync(address);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Posts a form (token from <paramref name="page"/>) and returns where the Hub sent the browser.</summary>
    public async Task<string> PostAsync(string page, string address, params (string Name, string Value)[] fields)
    {
        var token = await HubApp.TokenAsync(Client, page);
        var response = await Client.PostAsync(address, new FormUrlEncodedContent(fields
            .Select(f => new KeyValuePair<string, string>(f.Name, f.Value))
            .Append(new("__RequestVerificationToken", token))));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location!.OriginalString;
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}
