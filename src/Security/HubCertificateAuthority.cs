/*
 * Runs a small private certificate authority: it creates or loads a self-signed root, issues
 * client certificates ("passes") and a server certificate signed by it, and keeps a JSON list of
 * issued passes that doubles as the registration. The root and the pass list are cached in fields
 * after their first load, and IsAccepted reads only those caches, so WarmUpAsync must finish
 * before any pass can be accepted. Every write of the pass list and of the block-list serial
 * happens under one semaphore, and files are replaced through a temporary file. Passwords for the
 * PFX files come from the secret store and are generated on first use.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using BackupManager.Hub.Data;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Security;

/// <summary>
/// The central making of vehicles' passes.
/// 
/// The administrator issues a pass to someone when a vehicle appears, hands them the file and the
/// password, and that is all that "registers" a vehicle. A pass expires, so a lost one stops working
/// itself, and it can be revoked at once by its thumbprint.
///
/// A pass is a certificate signed by the central's own authority. The list of
/// issued passes is the registration: a pass the central did not issue is rejected however valid its
/// signature is.
/// </summary>
public sealed class HubCertificateAuthority
{
    /// <summary>
    /// Standard extended-key-usage identifiers: passes carry the client one and the console
    /// certificate the server one, so neither can stand in for the other.
    /// </summary>
    private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

    /// <summary>
    /// Roughly ten years for the root, 397 days for the server certificate and two years for each
    /// pass.
    /// </summary>
    private static readonly TimeSpan AuthorityLifetime = TimeSpan.FromDays(3650);
    private static readonly TimeSpan ServerLifetime = TimeSpan.FromDays(397);
    private static readonly TimeSpan PassLifetime = TimeSpan.FromDays(730);

    /// <summary>
    /// The same stored secret protects both the root's PFX file and the server certificate's PFX
    /// file.
    /// </summary>
    private const string AuthorityPasswordSecretId = "hub.ca.password";

    private const string AuthorityFileName = "ca.pfx";
    private const string AuthorityPublicFileName = "ca.crt";
    private const string ServerFileName = "server.pfx";
    private const string PassesFileName = "passes.json";
    private const string SerialFileName = "blocklist.serial";

    private readonly HubPaths _paths;
    private readonly ISecretStore _secrets;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HubCertificateAuthority> _logger;

    /// <summary>
    /// Not reentrant: methods that hold it call only helpers that never take it themselves
    /// (LoadPassesAsync, WritePassesAsync, GetOrCreatePasswordAsync).
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Caches set under the lock, but read without it by the fast paths and by IsAccepted; null
    /// means not yet loaded.
    /// </summary>
    private X509Certificate2? _authority;
    private PassList? _passes;

    public HubCertificateAuthority(HubPaths paths, ISecretStore secrets, TimeProvider timeProvider, ILogger<HubCertificateAuthority> logger)
    {
        _paths = paths;
        _secrets = secrets;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>Whether the central's own authority has already been created.</summary>
    public bool Exists => File.Exists(Path.Combine(_paths.CertificatesDirectory, AuthorityFileName));

    /// <summary>The certification center's certificate, for a report to be trusted.</summary>
    public byte[] AuthorityCertificateBytes()
    {
        // Reads the PEM copy written when the root was first created; File.ReadAllBytes throws if
        // that file is absent.
        return File.ReadAllBytes(Path.Combine(_paths.CertificatesDirectory, AuthorityPublicFileName));
    }

    public async Task<X509Certificate2> GetAuthorityAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock; the check is repeated after taking it so two first callers
        // cannot both create a root.
        var cached = _authority;
        if (cached is not null)
        {
            return cached;
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_authority is not null)
            {
                return _authority;
            }

            Directory.CreateDirectory(_paths.CertificatesDirectory);
            var path = Path.Combine(_paths.CertificatesDirectory, AuthorityFileName);
            var password = await GetOrCreatePasswordAsync(AuthorityPasswordSecretId, cancellationToken);

            // An existing root is loaded as is; a new one is created only when the PFX file is
            // missing, and it is then saved both as a password-protected PFX and as a public PEM
            // certificate.
            if (File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
                _authority = new X509Certificate2(bytes, password, X509KeyStorageFlags.Exportable);
                return _authority;
            }

            _authority = CreateAuthority();
            await File.WriteAllBytesAsync(path, _authority.Export(X509ContentType.Pfx, password), cancellationToken);
            await File.WriteAllTextAsync(Path.Combine(_paths.CertificatesDirectory, AuthorityPublicFileName), ToPem(_authority), cancellationToken);
            _logger.LogInformation("Создан центр сертификации центра отчётов, отпечаток {Thumbprint}", _authority.Thumbprint);
            return _authority;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The certificate the Web console serves, made again whenever the list of addresses has
    /// changed or the certificate has expired: a certificate only vouches for the names it lists.
    /// </summary>
    public async Task<X509Certificate2> GetServerCertificateAsync(IReadOnlyList<string> hostNames, CancellationToken cancellationToken)
    {
        // Runs without the lock, so the authority is fetched through GetAuthorityAsync only when a
        // new certificate has to be made.
        var path = Path.Combine(_paths.CertificatesDirectory, ServerFileName);
        var password = await GetOrCreatePasswordAsync(AuthorityPasswordSecretId, cancellationToken);
        var wanted = Normalize(hostNames);

        if (File.Exists(path))
        {
            var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
            var existing = new X509Certificate2(bytes, password, X509KeyStorageFlags.Exportable);
            // NotAfter is a local-time DateTime, hence the conversion of the provider's UTC time
            // before comparing.
            if (Covers(existing, wanted) && existing.NotAfter > _timeProvider.GetUtcNow().LocalDateTime)
            {
                return existing;
            }
            _logger.LogInformation("Сертификат центра отчётов перевыпускается: список адресов изменился");
        }

        var authority = await GetAuthorityAsync(cancellationToken);
        // The new certificate lists exactly the normalized names, and it replaces the stored file
        // for later calls.
        var certificate = CreateServer(authority, wanted);
        await File.WriteAllBytesAsync(path, certificate.Export(X509ContentType.Pfx, password), cancellationToken);
        return certificate;
    }

    /// <summary>Issue a pass to a vehicle and write it with its own password.</summary>
    public async Task<IssuedPass> IssueAsync(string name, string? note, string? filePassword, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Имя владельца пропуска не задано.", nameof(name));
        }

        var authority = await GetAuthorityAsync(cancellationToken);
        var now = _timeProvider.GetUtcNow();

        // The key lives only for this call; the private key leaves the method solely inside the
        // password-protected PFX bytes.
        using var key = RSA.Create(2048);
        var distinguishedName = new X500DistinguishedNameBuilder();
        distinguishedName.AddCommonName(name.Trim());

        var request = new CertificateRequest(distinguishedName.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Not a CA, key usage critical, client authentication only, so a pass cannot sign other
        // certificates or serve as a server certificate.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(ClientAuthenticationOid) }, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // Backdated five minutes so a verifier whose clock runs slightly behind still sees the
        // pass as valid; the expiry matches the record's ExpiresAtUtc below.
        using var issued = request.Create(authority, now.AddMinutes(-5).UtcDateTime, now.Add(PassLifetime).UtcDateTime, SerialNumber());
        using var withKey = issued.CopyWithPrivateKey(key);

        // A supplied file password is trimmed and used; a blank one gets a generated password,
        // which is returned to the caller in IssuedPass.
        var password = string.IsNullOrWhiteSpace(filePassword) ? NewPassword() : filePassword.Trim();
        var content = withKey.Export(X509ContentType.Pfx, password);

        var record = new PassRecord
        {
            Name = name.Trim(),
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            Thumbprint = withKey.Thumbprint,
            IssuedAtUtc = now,
            ExpiresAtUtc = now.Add(PassLifetime)
        };

        // The record is what makes the pass valid: IsAccepted rejects a correctly signed
        // certificate whose thumbprint is not listed.
        await SavePassAsync(record, cancellationToken);
        _logger.LogInformation("Выдан пропуск «{Name}», отпечаток {Thumbprint}", record.Name, record.Thumbprint);

        // Example: name " Truck 7/A " gives the record name "Truck 7/A" and the file "Truck
        // 7_A.p12".
        return new IssuedPass(record, content, password, FileNameFor(name) + ".p12");
    }

    public async Task<IReadOnlyList<PassRecord>> GetPassesAsync(CancellationToken cancellationToken)
    {
        var passes = await LoadPassesAsync(cancellationToken);
        // False sorts before true, so active passes come first, then each group is ordered by name
        // ignoring case.
        return passes.Items.OrderBy(p => p.RevokedAtUtc is not null).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Revoke a pass: the vehicle's reports stop being accepted at once, however long the pass
    /// itself runs.
    /// </summary>
    public async Task<bool> RevokeAsync(string thumbprint, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var passes = await LoadPassesAsync(cancellationToken);
            // Thumbprints compare case-insensitively, so upper- or lower-case hex from a caller
            // both match.
            var record = passes.Items.FirstOrDefault(p => Matches(p.Thumbprint, thumbprint));
            // False for an unknown thumbprint or one already revoked, so a repeated revoke keeps
            // the first revocation time.
            if (record is null || record.RevokedAtUtc is not null)
            {
                return false;
            }

            // Every matching record is stamped with the same revocation time; the new list
            // replaces the cache in WritePassesAsync, so IsAccepted rejects the pass on its next
            // call.
            passes = passes with
            {
                Items = passes.Items.Select(p => Matches(p.Thumbprint, thumbprint) ? p with { RevokedAtUtc = _timeProvider.GetUtcNow() } : p).ToList()
            };
            await WritePassesAsync(passes, cancellationToken);
            _logger.LogWarning("Пропуск «{Name}» отозван", record.Name);
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Record a connection with an accepted pass on its record: when it was used and from which
    /// address, as the Access page shows them.
    /// </summary>
    public async Task RecordUseAsync(string thumbprint, IPAddress? address, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var passes = await LoadPassesAsync(cancellationToken);
            var now = _timeProvider.GetUtcNow();
            // If no record matches, the list is still written back unchanged.
            passes = passes with
            {
                Items = passes.Items.Select(p => Matches(p.Thumbprint, thumbprint) ? p with { LastSeen = now, LastAddress = address is null ? null : ConnectionGuard.Normalize(address).ToString() } : p).ToList()
            };
            await WritePassesAsync(passes, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Whether a pass is accepted: signed by the central's own authority, still inside its term,
    /// present in the list of issued passes and not revoked there.
    /// </summary>
    public bool IsAccepted(X509Certificate2? certificate, out string? reason)
    {
        if (certificate is null)
        {
            reason = "пропуск не предъявлен";
            return false;
        }

        // Synchronous and lock-free: it sees only what GetAuthorityAsync and LoadPassesAsync have
        // already cached, and answers false with a reason until they have.
        var authority = _authority;
        if (authority is null)
        {
            reason = "центр сертификации ещё не создан";
            return false;
        }

        var now = _timeProvider.GetUtcNow().LocalDateTime;
        // The term is checked before the chain so an expired pass gets its own reason text.
        if (now < certificate.NotBefore || now > certificate.NotAfter)
        {
            reason = "срок действия пропуска истёк";
            return false;
        }

        using var chain = new X509Chain();
        // Revocation is handled by the pass list below, so no external revocation lookup is made;
        // the chain may only end at this root.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(authority);
        chain.ChainPolicy.VerificationTime = now;

        if (!chain.Build(certificate))
        {
            reason = "пропуск выписан не этим центром отчётов";
            return false;
        }

        var passes = _passes;
        if (passes is null)
        {
            reason = "список пропусков не прочитан";
            return false;
        }

        // Matching by thumbprint ties acceptance to the exact certificate issued, not merely to a
        // name signed by the root.
        var record = passes.Items.FirstOrDefault(p => Matches(p.Thumbprint, certificate.Thumbprint));
        if (record is null)
        {
            reason = "пропуска нет в списке выданных";
            return false;
        }
        if (record.RevokedAtUtc is not null)
        {
            reason = "пропуск «" + record.Name + "» отозван";
            return false;
        }

        // On success the reason carries the pass's name for the caller.
        reason = record.Name;
        return true;
    }

    /// <summary>Sign the list the Web console serves, carrying its own serial number.</summary>
    public async Task<ClientBlockList> SignBlockListAsync(ClientBlockList list, CancellationToken cancellationToken)
    {
        var authority = await GetAuthorityAsync(cancellationToken);
        // The serial is drawn and saved before signing, so a list signed and then lost still uses
        // up its serial.
        var serial = await NextSerialAsync(cancellationToken);
        // The serial is set on a copy of the list before signing, so it is covered by the
        // signature.
        return BlockListSignature.Sign(list with { Serial = serial }, authority);
    }

    /// <summary>
    /// The serial of the next signed list of revoked passes. It is kept across restarts and never
    /// runs backwards, so a list that is no longer current can never be presented as the present
    /// one and erase a pass that has been revoked since.
    /// </summary>
    private async Task<long> NextSerialAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var path = Path.Combine(_paths.CertificatesDirectory, SerialFileName);
            var current = 0L;
            // A missing or unparsable file counts as zero.
            if (File.Exists(path) && long.TryParse(await File.ReadAllTextAsync(path, cancellationToken), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stored))
            {
                current = stored;
            }

            // The larger of the stored value plus one and the current Unix time in milliseconds:
            // with stored 500 and a clock reading of 400 the result is 501, and with a clock
            // reading of 900 it is 900.
            var next = Math.Max(current + 1, _timeProvider.GetUtcNow().ToUnixTimeMilliseconds());
            Directory.CreateDirectory(_paths.CertificatesDirectory);
            // Written to a temporary file and moved over the old one, so an interrupted write
            // leaves the previous serial in place.
            var temporary = path + ".tmp";
            await File.WriteAllTextAsync(temporary, next.ToString(CultureInfo.InvariantCulture), cancellationToken);
            File.Move(temporary, path, overwrite: true);
            return next;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task WarmUpAsync(CancellationToken cancellationToken = default)
    {
        // Both caches IsAccepted depends on are filled here; the root is created on the first call
        // if it does not exist yet.
        await GetAuthorityAsync(cancellationToken);
        await LoadPassesAsync(cancellationToken);
    }

    private X509Certificate2 CreateAuthority()
    {
        var now = _timeProvider.GetUtcNow();
        using var key = RSA.Create(4096);
        var request = new CertificateRequest("CN=MibeTro CA, O=DralaRex", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // A CA with a critical basic-constraints extension and certificate- and CRL-signing usage;
        // its 4096-bit key is kept only in the returned certificate.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Backdated one day so certificates it signs are not rejected by clocks slightly behind.
        return request.CreateSelfSigned(now.AddDays(-1).UtcDateTime, now.Add(AuthorityLifetime).UtcDateTime);
    }

    private X509Certificate2 CreateServer(X509Certificate2 authority, IReadOnlyList<string> hostNames)
    {
        var now = _timeProvider.GetUtcNow();
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Центр отчётов DralaRex", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(ServerAuthenticationOid) }, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var alternativeName = new SubjectAlternativeNameBuilder();
        foreach (var host in hostNames)
        {
            // Literal addresses go into the IP entries and everything else into the DNS entries,
            // matching how Covers reads them back.
            if (IPAddress.TryParse(host, out var address))
            {
                alternativeName.AddIpAddress(address);
            }
            else
            {
                alternativeName.AddDnsName(host);
            }
        }
        request.CertificateExtensions.Add(alternativeName.Build(critical: false));

        using var issued = request.Create(authority, now.AddMinutes(-5).UtcDateTime, now.Add(ServerLifetime).UtcDateTime, SerialNumber());
        // withKey is disposed on return, so an independent instance is rebuilt from a PFX export
        // under a one-off password.
        using var withKey = issued.CopyWithPrivateKey(key);

        var password = NewPassword();
        return new X509Certificate2(withKey.Export(X509ContentType.Pfx, password), password, X509KeyStorageFlags.Exportable);
    }

    private static bool Covers(X509Certificate2 certificate, IReadOnlyList<string> hostNames)
    {
        // DNS names and IP address strings from every subject-alternative-name extension, compared
        // ignoring case.
        var listed = certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(e => e.EnumerateDnsNames().Concat(e.EnumerateIPAddresses().Select(a => a.ToString())))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return hostNames.All(listed.Contains);
    }

    private static IReadOnlyList<string> Normalize(IReadOnlyList<string> hostNames)
        => hostNames.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    private async Task<string> GetOrCreatePasswordAsync(string secretId, CancellationToken cancellationToken)
    {
        // A blank stored value is treated as absent and replaced by a new password saved under the
        // same identifier.
        var stored = await _secrets.GetAsync(secretId, cancellationToken);
        if (!string.IsNullOrWhiteSpace(stored))
        {
            return stored;
        }

        var password = NewPassword();
        await _secrets.SetAsync(secretId, password, cancellationToken);
        return password;
    }

    private async Task<PassList> LoadPassesAsync(CancellationToken cancellationToken)
    {
        // After the first read the cache is the source of truth; the file is not read again while
        // the process runs.
        if (_passes is not null)
        {
            return _passes;
        }

        var path = Path.Combine(_paths.CertificatesDirectory, PassesFileName);
        if (!File.Exists(path))
        {
            // No file yet means no passes issued; nothing is written until the first issue.
            _passes = new PassList();
            return _passes;
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken);
        try
        {
            // A corrupt or null list leaves an empty one in the cache, so every pass is rejected
            // until the file is repaired; the next write replaces the file with the surviving
            // list.
            _passes = BackupJson.Deserialize<PassList>(json) ?? new PassList();
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Список пропусков {Path} повреждён: доступ по пропускам закрыт", path);
            _passes = new PassList();
        }

        return _passes;
    }

    private async Task SavePassAsync(PassRecord record, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var passes = await LoadPassesAsync(cancellationToken);
            // A new list is built with the record appended rather than changing the cached one in
            // place, so readers holding the old list see a consistent snapshot.
            await WritePassesAsync(passes with { Items = passes.Items.Append(record).ToList() }, cancellationToken);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task WritePassesAsync(PassList passes, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_paths.CertificatesDirectory);
        var path = Path.Combine(_paths.CertificatesDirectory, PassesFileName);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, BackupJson.Serialize(passes), cancellationToken);
        // The cache is updated only after the file is in place, so a failed write leaves cache and
        // file in agreement.
        File.Move(temp, path, overwrite: true);
        _passes = passes;
    }

    private static bool Matches(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static byte[] SerialNumber()
    {
        var bytes = RandomNumberGenerator.GetBytes(16);
        // The top bit of the first byte is cleared so the DER-encoded serial reads as a positive
        // integer.
        bytes[0] &= 0x7F; // a positive serial number
        return bytes;
    }

    /// <summary>
    /// Twelve random bytes give sixteen base64 characters with no padding; '/' and '+' are replaced
    /// so the password contains only letters, digits, '-' and '_'.
    /// </summary>
    private static string NewPassword() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)).Replace('/', '-').Replace('+', '_');

    private static string ToPem(X509Certificate2 certificate)
        => "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";

    private static string FileNameFor(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character the platform forbids in file names becomes '_'; an all-blank result falls
        // back to a fixed name.
        var sanitized = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "пропуск" : sanitized;
    }
}
