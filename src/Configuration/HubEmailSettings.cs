using BackupManager.Hub.Notifications;

namespace BackupManager.Hub.Configuration;

/// <summary>
/// Outgoing mail of the Hub's alerts.
/// </summary>
public sealed record HubEmailSettings
{
    /// <summary>Off, no server yet; port 587 with STARTTLS, the usual submission port.</summary>
    public static readonly HubEmailSettings Default = new();

    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(30);

    public bool Enabled { get; init; }

    public string Host { get; init; } = string.Empty;

    public int Port { get; init; } = 587;

    public MailSecurity Security { get; init; } = MailSecurity.StartTls;

    /// <summary>Login on the server; empty sends without logging in.</summary>
    public string? Username { get; init; }

    /// <summary>Secret holding the mail password (hub.email.&lt;name&gt;).</summary>
    public string PasswordSecretId { get; init; } = "hub.email.password";

    public string? From { get; init; }

    public string? FromName { get; init; } = "Центр отчётов";

    public bool NotifyOnSuccess { get; init; }

    public bool NotifyOnFailure { get; init; } = true;

    public bool NotifyOnSilence { get; init; } = true;

    /// <summary>The options SmtpMailSender takes, with the password read from the secret store.</summary>
    public SmtpOptions ToOptions(string? password) =>
        new(Host, Port, Security, Username, password, From, FromName, SendTimeout);
}
