namespace BackupManager.Hub.Configuration;

/// <summary>
/// The Hub's Telegram bot: alerts to recipients and answers to commands.
/// </summary>
public sealed record HubTelegramSettings
{
    /// <summary>Off, no token yet; once on, failures and silence are sent and commands answered.</summary>
    public static readonly HubTelegramSettings Default = new();

    public bool Enabled { get; init; }

    /// <summary>Bot API address; empty or null means Telegram's own API.</summary>
    public string? ApiBaseUrl { get; init; }

    /// <summary>SHA-256 thumbprint the API's certificate must have; null trusts the system.</summary>
    public string? ApiCertificateThumbprint { get; init; }

    /// <summary>Secret holding the bot token (hub.telegram.&lt;name&gt;).</summary>
    public string BotTokenSecretId { get; init; } = "hub.telegram.bot";

    /// <summary>Whether the bot answers /status, /problems and the other commands.</summary>
    public bool CommandsEnabled { get; init; } = true;

    public bool NotifyOnSuccess { get; init; }

    public bool NotifyOnFailure { get; init; } = true;

    public bool NotifyOnSilence { get; init; } = true;

    public TimeSpan SendTimeout { get; init; } = TimeSpan.FromSeconds(15);
}
