namespace BackupManager.Hub.Notifications;

/// <summary>
///     Настройки исходящей почты.
/// </summary>
public sealed record SmtpOptions(
    string Host,
    int Port,
    MailSecurity Security,
    string? Username,
    string? Password,
    string? From,
    string? FromName,
    TimeSpan Timeout);
