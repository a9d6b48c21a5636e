namespace BackupManager.Hub.Notifications;

/// <summary>Защита соединения с почтовым сервером.</summary>
public enum MailSecurity
{
    /// <summary>Без шифрования.</summary>
    None,

    /// <summary>SSL сразу при подключении (обычно порт 465).</summary>
    SslOnConnect,

    /// <summary>STARTTLS после приветствия (обычно порт 587).</summary>
    StartTls,
}
