namespace BackupManager.Core.Updates;

/// <summary>An update could not be started; the message says why, in words for the administrator.</summary>
public sealed class UpdateException(string message) : Exception(message);
