using System.Security.Cryptography.X509Certificates;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Services;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Security;

/// <summary>
/// The secure port's TLS certificate, issued by the Hub's own authority for the public host names,
/// the last public address and this computer's local addresses. The listener reads
/// <see cref="Current"/> on every handshake, so a refreshed certificate applies without restart.
/// </summary>
public sealed class HubServerCertificate
{
    private readonly HubCertificateAuthority _authority;
    private readonly ILogger<HubServerCertificate> _logger;
    private X509Certificate2? _current;

    public HubServerCertificate(HubCertificateAuthority authority, ILogger<HubServerCertificate> logger)
    {
        _authority = authority;
        _logger = logger;
    }

    public X509Certificate2? Current => Volatile.Read(ref _current);

    /// <summary>Takes the certificate for the current names; the authority reissues it when a name is missing or it expired.</summary>
    public async Task RefreshAsync(HubNetworkSettings network, CancellationToken cancellationToken = default)
    {
        var names = new List<string> { "localhost" };
        names.AddRange(network.PublicHostNames);
        if (!string.IsNullOrWhiteSpace(network.LastPublicAddress))
        {
            names.Add(network.LastPublicAddress);
        }
        names.AddRange(PublicAccessService.LocalAddresses());

        var certificate = await _authority.GetServerCertificateAsync(names, cancellationToken);
        if (Current?.Thumbprint == certificate.Thumbprint)
        {
            return;
        }

        // The old certificate is not disposed: a handshake in progress may still hold it.
        Volatile.Write(ref _current, certificate);
        _logger.LogInformation("Сертификат порта по пропуску: {Names}, отпечаток {Thumbprint}",
            string.Join(", ", names.Distinct(StringComparer.OrdinalIgnoreCase)), certificate.Thumbprint);
    }
}
