namespace BackupManager.Core.Licensing;

/// <summary>The licensing site could not be asked or refused; the message is for the administrator.</summary>
public sealed class LicenseOnlineException(string message, Exception? inner = null) : Exception(message, inner);
