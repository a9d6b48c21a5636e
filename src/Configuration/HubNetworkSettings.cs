using System.Text.Json.Serialization;

namespace BackupManager.Hub.Configuration;

/// <summary>
/// Puertos, acceso por dominio y defensa activa del servidor.
/// </summary>
public sealed record HubNetworkSettings
{
    /// <summary>Puerto del panel web en local y en la red de la empresa (HTTP).</summary>
    public int LocalPort { get; init; } = 8080;

    /// <summary>
    /// Puerto del panel por el dominio publico (HTTPS).
    /// </summary>
    public int SecurePort { get; init; } = 9443;

    /// <summary>
    /// Puerto en el que los equipos entregan los informes directamente.
    /// </summary>
    public int DirectPort { get; init; } = 9444;

    /// <summary>
    /// Dominios por los que se llega al Hub.
    /// </summary>
    public IReadOnlyList<string> PublicHostNames { get; init; } = [];

    /// <summary>
    /// Puerto externo por el que se ven los servicios.
    /// </summary>
    public int ExternalPort { get; init; }

    /// <summary>
    /// Ultima direccion publica observada.
    /// </summary>
    public string LastPublicAddress { get; init; }

    /// <summary>When the public address was last checked.</summary>
    public DateTimeOffset? LastCheckedAtUtc { get; init; }

    /// <summary>The Access view's names for the two values above; not stored twice.</summary>
    [JsonIgnore] public string? DetectedAddress => LastPublicAddress;
    [JsonIgnore] public DateTimeOffset? DetectedAt => LastCheckedAtUtc;

    /// <summary>Avisar en Telegram cuando la direccion publica cambie.</summary>
    public bool AnnounceAddressChange { get; init; } = true;

    /// <summary>Defensa activa contra los ataques que llegan a la puerta del Hub.</summary>
    public HubGuardSettings Guard { get; init; } = HubGuardSettings.Default;

    /// <summary>
    /// Default values: HTTP on 8080, HTTPS on 9443, direct delivery on 9444. ExternalPort starts at
    /// 0 and LastPublicAddress at null, since neither has an initializer. A DirectPort of 0 or less
    /// makes HubSettings.ReceivesReports depend only on configured storages.
    /// </summary>
    public static readonly HubNetworkSettings Default = new HubNetworkSettings();
}
