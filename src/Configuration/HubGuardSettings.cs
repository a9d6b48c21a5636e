namespace BackupManager.Hub.Configuration;

/// <summary>
/// Bloqueo de las direcciones que prueban a entrar sin permiso y contencion del esfuerzo
/// que cada una puede pedir al Hub.
/// </summary>
public sealed record HubGuardSettings
{
    /// <summary>
    /// Interruptor general.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Conexiones abiertas a la vez desde una misma direccion.
    /// </summary>
    public int MaxConnectionsPerAddress { get; init; } = 20;

    /// <summary>
    /// Conexiones nuevas por minuto y direccion.
    /// </summary>
    public int MaxNewConnectionsPerMinute { get; init; } = 120;

    /// <summary>
    /// Intentos fallidos antes de bloquear la direccion.
    /// </summary>
    public int FailuresBeforeBan { get; init; } = 5;

    /// <summary>Ventana en la que se cuentan los intentos fallidos.</summary>
    public TimeSpan FailureWindow { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Tiempo que se queda bloqueada una direccion.</summary>
    public TimeSpan BanTime { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Tope de la duracion del bloqueo.
    /// </summary>
    public TimeSpan MaxBanTime { get; init; } = TimeSpan.FromHours(24);

    /// <summary>
    /// Conexiones abiertas a la vez entre todas.
    /// </summary>
    public int MaxConcurrentConnections { get; init; } = 200;

    /// <summary>
    /// Direcciones que nunca se contabilizan ni se bloquean.
    /// </summary>
    public IReadOnlyList<string> TrustedAddresses { get; init; } = [];

    /// <summary>
    /// No bloquear las direcciones de la red local.
    /// </summary>
    public bool TrustLocalNetwork { get; init; } = true;

    /// <summary>Avisar en Telegram de lo que se bloquea.</summary>
    public bool NotifyOnAttack { get; init; } = true;

    /// <summary>
    /// Default values: five failures within ten minutes ban an address for 15 minutes, and
    /// MaxBanTime caps any ban at 24 hours. 120 new connections per minute averages two per second
    /// per address. With 20 open per address against 200 in total, ten addresses at their own cap
    /// fill the global limit.
    /// </summary>
    public static readonly HubGuardSettings Default = new HubGuardSettings();
}
