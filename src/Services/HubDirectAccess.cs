/*
 * Gives the direct-receive port its TLS certificate and checks the connection code that client
 * programs present. WarmUpAsync must run before Certificate is read: it loads the PFX from the
 * certificates directory with a password kept in the secret store, or makes and saves a new pair,
 * then loads the code. The code is cached in a field after the first read; GetCodeAsync and
 * RenewCodeAsync change it under one semaphore, and IsAuthorizedAsync compares each request's
 * header against the cached value. IsLocalNetwork is a standalone check of a remote address.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Core.Abstractions;
using BackupManager.Hub.Data;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// The direct-receive port (<c>/direct/v1</c>): its own self-made TLS certificate, kept across
/// restarts in <c>certs/direct.pfx</c>, and the connection code that client programs on the local
/// network send as <c>Authorization: Bearer &lt;code&gt;</c>.
/// </summary>
public sealed class HubDirectAccess
{
    public const string CodeSecretId = "hub.direct.code";
    public const string CertificateSecretId = "hub.direct.certificate";

    private const string CertificateFileName = "direct.pfx";
    private static readonly TimeSpan CertificateLifetime = TimeSpan.FromDays(3650);

    private readonly HubPaths _paths;
    private readonly ISecretStore _secrets;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HubDirectAccess> _logger;
    /// <summary>
    /// Serializes the first load and every renewal of the code, so two concurrent callers never
    /// make two different codes.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private X509Certificate2? _certificate;
    private string? _code;

    public HubDirectAccess(HubPaths paths, ISecretStore secrets, TimeProvider timeProvider, ILogger<HubDirectAccess> logger)
    {
        _paths = paths;
        _secrets = secrets;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>The direct port's certificate; WarmUpAsync loads or makes it first.</summary>
    public X509Certificate2 Certificate =>
        _certificate ?? throw new InvalidOperationException("Сертификат приёма напрямую ещё не загружен.");

    /// <summary>Loads the certificate (made anew when absent, unreadable or expired) and the code.</summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(_paths.CertificatesDirectory, CertificateFileName);
        var password = await _secrets.GetAsync(CertificateSecretId, cancellationToken);
        if (password is not null && File.Exists(path))
        {
            try
            {
                var stored = X509CertificateLoader.LoadPkcs12FromFile(path, password, X509KeyStorageFlags.Exportable);
                // NotAfter is local time, so the current time is converted to local before
                // comparing; an expired certificate leaves the field null and falls through to
                // making a new one.
                if (stored.NotAfter > _timeProvider.GetUtcNow().LocalDateTime)
                {
                    _certificate = stored;
                }
            }
            catch (CryptographicException exception)
            {
                _logger.LogWarning(exception, "Сертификат приёма напрямую {Path} не читается и будет создан заново", path);
            }
        }

        if (_certificate is null)
        {
            // Eighteen random bytes give a 24-character Base64 password with no padding.
            password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            var made = CreateCertificate();
            Directory.CreateDirectory(_paths.CertificatesDirectory);
            // A fresh password and file replace both old ones, and the next start reads them back
            // as a pair.
            await _secrets.SetAsync(CertificateSecretId, password, cancellationToken);
            await File.WriteAllBytesAsync(path, made.Export(X509ContentType.Pfx, password), cancellationToken);
            _certificate = made;
            _logger.LogInformation("Создан сертификат приёма напрямую, отпечаток {Thumbprint}", made.Thumbprint);
        }

        // Loading the code here spares the first request a trip to the secret store.
        await GetCodeAsync(cancellationToken);
    }

    /// <summary>Loopback, private IPv4 ranges, link-local, and IPv6 unique-local and link-local.</summary>
    public static bool IsLocalNetwork(IPAddress? address)
    {
        if (address is null)
        {
            return false;
        }
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }
        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        var bytes = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Masking the lowest bit of the first byte accepts both 0xFC and 0xFD, the
            // unique-local range fc00::/7.
            return address.IsIPv6LinkLocal || (bytes[0] & 0xFE) == 0xFC;
        }

        return bytes[0] switch
        {
            10 => true,
            172 => bytes[1] is >= 16 and <= 31,
            192 => bytes[1] == 168,
            169 => bytes[1] == 254,
            _ => false
        };
    }

    /// <summary>Whether the header carries the current code; compared by hash, in constant time.</summary>
    public async Task<bool> IsAuthorizedAsync(string? authorization, CancellationToken cancellationToken)
    {
        var presented = (authorization ?? string.Empty).Trim();
        if (presented.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is cut before normalizing, since Normalize keeps letters and would
            // otherwise merge «Bearer» into the code.
            presented = presented["Bearer ".Length..];
        }
        // Dashes, spaces and case are dropped, so «abcd-efgh-jkmn» and «ABCDEFGHJKMN» count as the
        // same code; a header with nothing left is refused.
        presented = AdminRecovery.Normalize(presented);
        if (presented.Length == 0)
        {
            return false;
        }

        var code = await GetCodeAsync(cancellationToken);
        // Hashing both sides first gives two 32-byte arrays, so the fixed-time comparison runs
        // over equal lengths whatever the header's length.
        return CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(Encoding.UTF8.GetBytes(presented)),
            SHA256.HashData(Encoding.UTF8.GetBytes(AdminRecovery.Normalize(code))));
    }

    /// <summary>The connection code shown on the Storages page; made on first use.</summary>
    public async Task<string> GetCodeAsync(CancellationToken cancellationToken)
    {
        // Once a code is cached it is returned without taking the lock.
        if (_code is { } cached)
        {
            return cached;
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // A code already in the store is reused across restarts; a missing or blank one is
            // replaced by a new stored code.
            _code ??= await _secrets.GetAsync(CodeSecretId, cancellationToken);
            if (string.IsNullOrWhiteSpace(_code))
            {
                _code = await StoreNewCodeAsync(cancellationToken);
            }
            return _code;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>A new code; programs holding the old one are refused until they get it.</summary>
    public async Task RenewCodeAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // The cached field changes at once, so the next IsAuthorizedAsync compares against the
            // new code.
            _code = await StoreNewCodeAsync(cancellationToken);
            _logger.LogWarning("Код подключения программ к приёму напрямую сменён");
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<string> StoreNewCodeAsync(CancellationToken cancellationToken)
    {
        // Twelve characters from the 32-letter alphabet give three groups of four, such as
        // ABCD-EFGH-JKMN, and 60 bits.
        var code = AdminRecovery.NewCode(12);
        await _secrets.SetAsync(CodeSecretId, code, cancellationToken);
        return code;
    }

    private X509Certificate2 CreateCertificate()
    {
        var now = _timeProvider.GetUtcNow();
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + Environment.MachineName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Environment.MachineName);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());

        // Validity starts a day before now, so a peer whose clock runs somewhat behind still sees
        // it as valid, and ends CertificateLifetime, 3650 days, from now.
        using var made = request.CreateSelfSigned(now.AddDays(-1), now.Add(CertificateLifetime));
        // Reloaded from PFX bytes so the key is usable by the TLS stack on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }
}
