using System.Net;
using System.Text;
using BackupManager.Hub.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;

namespace BackupManager.Hub.Tests;

public sealed class DirectInboxTests
{
    /// <summary>
    /// A program on the local network puts a report with the connection code; it lands where the
    /// HubDirect storage reads and wakes the collector. A wrong code and an outside address are refused.
    /// </summary>
    [Fact]
    public async Task AReportPutWithTheCodeLandsInTheInboxStorageAndOthersAreRefused()
    {
        await using var hub = new TestHub();
        var access = new HubDirectAccess(hub.Paths, hub.Secrets, hub.Clock, NullLogger<HubDirectAccess>.Instance);
        var trigger = new CollectTrigger();
        var inbox = new DirectInbox(hub.Paths, access, trigger, hub.Clock, NullLogger<DirectInbox>.Instance);
        var code = await access.GetCodeAsync(CancellationToken.None);

        async Task<int> PutAsync(string address, string bearer)
        {
            var context = new DefaultHttpContext();
            context.Connection.RemoteIpAddress = IPAddress.Parse(address);
            context.Request.Method = "PUT";
            context.Request.Path = "/direct/v1/file";
            context.Request.QueryString = new QueryString("?path=/reports/pc-1.report.json");
            context.Request.Headers.Authorization = "Bearer " + bearer;
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes("{\"reportId\":\"r1\"}"));
            context.Response.Body = new MemoryStream();
            await inbox.HandleAsync(context);
            return context.Response.StatusCode;
        }

        Assert.Equal(401, await PutAsync("192.168.1.20", "AAAA-BBBB-CCCC"));
        Assert.Equal(403, await PutAsync("203.0.113.5", code));
        Assert.False(await trigger.WaitAsync(TimeSpan.Zero, CancellationToken.None));

        Assert.Equal(204, await PutAsync("192.168.1.20", code));
        Assert.True(await trigger.WaitAsync(TimeSpan.Zero, CancellationToken.None));
        await using var storage = await hub.Storages.CreateAsync(inbox.AsStorage().ToTarget(), CancellationToken.None);
        var file = Assert.Single(await storage.ListFilesAsync("/reports", CancellationToken.None));
        Assert.Equal("pc-1.report.json", file.Name);
    }

    /// <summary>Wrong codes checked at the same time all count, so the address is locked after them.</summary>
    [Fact]
    public async Task WrongCodesSentAtOnceAllCountTowardsTheLock()
    {
        await using var hub = new TestHub();
        // The code is not read yet, so the requests wait for its first read together.
        var access = new HubDirectAccess(hub.Paths, hub.Secrets, hub.Clock, NullLogger<HubDirectAccess>.Instance);
        var inbox = new DirectInbox(hub.Paths, access, new CollectTrigger(), hub.Clock, NullLogger<DirectInbox>.Instance);

        async Task<int> PingAsync()
        {
            var context = new DefaultHttpContext();
            context.Connection.RemoteIpAddress = IPAddress.Parse("192.168.1.20");
            context.Request.Method = "GET";
            context.Request.Path = "/direct/v1/ping";
            context.Request.Headers.Authorization = "Bearer AAAA-BBBB-CCCC";
            await inbox.HandleAsync(context);
            return context.Response.StatusCode;
        }

        Assert.All(await Task.WhenAll(Enumerable.Range(0, DirectInbox.MaxFailures).Select(_ => PingAsync())), status => Assert.Equal(401, status));
        Assert.Equal(429, await PingAsync());
    }
}
