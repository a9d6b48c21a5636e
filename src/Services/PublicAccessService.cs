using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Security;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// The Hub as seen from the internet. A check server (<c>GET {base}/address</c> answers
/// <c>{"address": …}</c>, <c>GET {base}/check?address=…&amp;port=…</c> answers <c>{"open": …}</c>)
/// tells the public address and whether the secure port answers there; its base address is
/// <see cref="DefaultCheckServer"/> unless the environment variable MIBETRO_ADDRESS_CHECK_URL gives another.
/// </summary>
public sealed class PublicAccessService
{
    /// <summary>The local stand-in (stubs/address_check.py); the maker's check servers are not known here.</summary>
    public const string DefaultCheckServer = "http://127.0.0.1:8706/";

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Uri _checkServer;
    private readonly HubSettingsRepository _settings;
    private readonly HubServerCertificate _certificates;
    private readonly HubNotifier _notifier;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<PublicAccessService> _logger;

    public PublicAccessService(HubSettingsRepository settings, HubServerCertificate certificates, HubNotifier notifier,
        TimeProvider timeProvider, ILogger<PublicAccessService> logger)
    {
        var configured = Environment.GetEnvironmentVariable("MIBETRO_ADDRESS_CHECK_URL");
        _checkServer = new Uri((string.IsNullOrWhiteSpace(configured) ? DefaultCheckServer : configured.Trim()).TrimEnd('/') + "/");
        _settings = settings;
        _certificates = certificates;
        _notifier = notifier;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>This computer's addresses in the local network (see LocalNetworkAddresses).</summary>
    public static IEnumerable<string> LocalAddresses() => LocalNetworkAddresses.Detect();

    /// <summary>Asks the check server for the Hub's public address and whether the port answers there.</summary>
    public async Task<PublicAccessCheck> CheckAsync(int port, CancellationToken cancellationToken)
    {
        var seen = await GetAsync("address", cancellationToken);
        var text = seen.TryGetProperty("address", out var value) ? value.GetString() : null;
        if (!IPAddress.TryParse(text, out var address))
        {
            throw new InvalidDataException($"Сервер проверки {_checkServer} не назвал адрес центра.");
        }

        var answer = await GetAsync(
            $"check?address={Uri.EscapeDataString(address.ToString())}&port={port.ToString(CultureInfo.InvariantCulture)}",
            cancellationToken);
        return new PublicAccessCheck(address.ToString(), port,
            answer.TryGetProperty("open", out var open) && open.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// One round: checks the external port (0 means the secure port), keeps the address in the
    /// network settings, announces a change and refreshes the secure port's certificate.
    /// </summary>
    public async Task<PublicAccessCheck> RefreshAsync(CancellationToken cancellationToken)
    {
        var network = (await _settings.GetAsync(cancellationToken)).Network;
        var check = await CheckAsync(network.ExternalPort > 0 ? network.ExternalPort : network.SecurePort, cancellationToken);

        // Read again: the Access page may have saved other settings while the check ran.
        var settings = await _settings.GetAsync(cancellationToken);
        var previous = settings.Network.LastPublicAddress;
        network = settings.Network with { LastPublicAddress = check.Address, LastCheckedAtUtc = _timeProvider.GetUtcNow() };
        settings = settings with { Network = network };
        await _settings.SaveAsync(settings, cancellationToken);

        if (previous != check.Address)
        {
            _logger.LogInformation("Внешний адрес центра: {Address} (был {Previous})", check.Address, previous ?? "не определён");
            if (!string.IsNullOrEmpty(previous) && network.AnnounceAddressChange)
            {
                var host = check.Address.Contains(':') ? $"[{check.Address}]" : check.Address;
                await _notifier.AnnounceAsync(
                    $"🌐 Внешний адрес центра сменился: {previous} → {check.Address}.\n" +
                    $"Вход по пропуску: https://{host}:{check.Port}", settings, cancellationToken);
            }
        }

        if (network.SecurePort > 0)
        {
            await _certificates.RefreshAsync(network, cancellationToken);
        }
        return check;
    }

    /// <summary>Looks the public host names up in DNS and compares them with the public address.</summary>
    public static async Task<PublicAccessState> GetStateAsync(HubNetworkSettings network, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(network.LastPublicAddress))
        {
            return PublicAccessState.Unknown;
        }

        var state = PublicAccessState.AddressOnly;
        foreach (var host in network.PublicHostNames.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            IPAddress[] addresses;
            try
            {
                addresses = await Dns.GetHostAddressesAsync(host.Trim(), cancellationToken);
            }
            catch (SocketException)
            {
                return PublicAccessState.NotResolved;
            }

            if (!addresses.Any(address => address.ToString() == network.LastPublicAddress))
            {
                return PublicAccessState.Elsewhere;
            }
            state = PublicAccessState.InNameServers;
        }

        return state;
    }

    private async Task<JsonElement> GetAsync(string path, CancellationToken cancellationToken)
    {
        using var response = await Client.GetAsync(new Uri(_checkServer, path), cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"сервер проверки ответил HTTP {(int)response.StatusCode} на {_checkServer}{path}", null, response.StatusCode);
        }
        return JsonSerializer.Deserialize<JsonElement>(await response.Content.ReadAsStringAsync(cancellationToken));
    }
}

/// <summary>What the check server saw: the Hub's public address and whether the port answered there.</summary>
public sealed record PublicAccessCheck(string Address, int Port, bool Reachable);
