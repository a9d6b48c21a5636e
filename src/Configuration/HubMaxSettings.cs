namespace BackupManager.Hub.Configuration;

/// <summary>
/// The Hub's bot in the Max messenger: alerts to recipients.
/// </summary>
public sealed record HubMaxSettings
{
    /// <summary>Off, no token yet.</summary>
    public static readonly HubMaxSettings Default = new();

    public bool Enabled { get; init; }

    /// <summary>Bot API address; empty means Max's own API (MaxBotClient.DefaultApiBase).</summary>
    public string ApiBaseUrl { get; init; } = string.Empty;

    /// <summary>SHA-256 thumbprint the API's certificate must have; null trusts the system.</summary>
    public string? ApiCertificateThumbprint { get; init; }

    /// <summary>Secret holding the bot token (hub.max.&lt;name&gt;).</summary>
    public string TokenSecretId { get; init; } = "hub.max.bot";

    public bool NotifyOnSuccess { get; init; }

    public bool NotifyOnFailure { get; init; } = true;

    public bool NotifyOnSilence { get; init; } = true;

    public TimeSpan SendTimeout { get; init; } = TimeSpan.FromSeconds(15);
}
