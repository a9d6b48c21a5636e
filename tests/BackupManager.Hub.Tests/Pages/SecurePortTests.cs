/*
 * Runs a Hub on real Kestrel listeners, with its ports set by an installer handover file. It
 * issues a client pass from the Hub's certificate authority and calls the secure port over HTTPS
 * with the pass, without it, and after revoking it. It then drives ConnectionGuard directly with
 * an outside address to show that repeated failed visits ban that address and that Release lifts
 * the ban.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using BackupManager.Hub.Security;
using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Hub.Tests;

/// <summary>The secure port on real Kestrel listeners: only an issued, unrevoked pass gets in; failures ban an address.</summary>
[Collection("Program")]
public sealed class SecurePortTests
{
    /// <summary>
    /// Binds port 0 so the system picks a free port, reads it, and frees it again when the listener
    /// is disposed.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static async Task<HttpStatusCode> GetAsync(int port, X509Certificate2? pass)
    {
        using var handler = new SocketsHttpHandler();
        // Any server certificate is accepted, because only the client pass is under test.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        if (pass is not null)
        {
            handler.SslOptions.ClientCertificates = [pass];
        }
        using var client = new HttpClient(handler);
        return (await client.GetAsync($"https://127.0.0.1:{port}/Login")).StatusCode;
    }

    [Fact]
    public async Task OnlyAnIssuedPassGetsInAndRepeatedFailuresBanAnAddress()
    {
        await using var hub = new HubApp();
        var secure = FreePort();
        Directory.CreateDirectory(Path.Combine(hub.DataDirectory, "config"));
        // Written before UseKestrel and StartServer so the Hub listens on the chosen secure port;
        // directPort=0 turns the direct entry off.
        File.WriteAllText(Path.Combine(hub.DataDirectory, "config", "initial-network.txt"),
            $"localPort={FreePort()}\nsecurePort={secure}\ndirectPort=0\n");
        hub.UseKestrel();
        hub.StartServer();

        var authority = hub.Services.GetRequiredService<HubCertificateAuthority>();
        var issued = await authority.IssueAsync("Port test", null, "file-secret-1", default);
        // IssueAsync returns PKCS#12 content and its password, which load as a certificate with
        // its private key for the TLS handshake.
        using var pass = X509CertificateLoader.LoadPkcs12(issued.Content, issued.Password);

        Assert.Equal(HttpStatusCode.OK, await GetAsync(secure, pass));
        // After one successful call, the single issued pass records a last-seen time and the
        // loopback address.
        var used = Assert.Single(await authority.GetPassesAsync(default));
        Assert.NotNull(used.LastSeen);
        Assert.Equal("127.0.0.1", used.LastAddress);
        // Without a pass the TLS connection is refused, which shows up as HttpRequestException
        // rather than a status code.
        await Assert.ThrowsAsync<HttpRequestException>(() => GetAsync(secure, null));
        await authority.RevokeAsync(pass.Thumbprint, default);
        await Assert.ThrowsAsync<HttpRequestException>(() => GetAsync(secure, pass));

        // 127.0.0.1 is always trusted, so the ban is shown on the listener's guard with an outside address.
        var guard = hub.Services.GetRequiredService<ConnectionGuard>();
        var outsider = IPAddress.Parse("203.0.113.9");
        // Each round enters and then leaves with reachedHub false, counting one failure; after
        // FailuresBeforeBan rounds the next entry is refused.
        for (var i = 0; i < BackupManager.Hub.Configuration.HubGuardSettings.Default.FailuresBeforeBan; i++)
        {
            Assert.True(await guard.TryEnterAsync(outsider, default));
            await guard.LeaveAsync(outsider, reachedHub: false, default);
        }
        Assert.False(await guard.TryEnterAsync(outsider, default));
        Assert.Equal("203.0.113.9", Assert.Single(guard.Blocked()).Address);
        Assert.True(guard.Release("203.0.113.9"));
        Assert.True(await guard.TryEnterAsync(outsider, default));
    }
}
