using BackupManager.Core.Errors;

namespace BackupManager.Core.Security;

/// <summary>
/// Secret names the Hub keeps for itself (the CA key password, the licence key, the administrator's
/// recovery and reset records). A user setting may never name one of them, so no token or password
/// field can read or overwrite them.
/// </summary>
public static class SecretIds
{
    private static readonly string[] InternalPrefixes = ["hub.ca.", "hub.license.", "hub.admin."];

    /// <summary>Compared trimmed and ignoring case.</summary>
    public static bool IsInternal(string? secretId)
        => secretId is not null
           && InternalPrefixes.Any(prefix => secretId.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    /// <exception cref="ConfigurationException">The name is an internal one.</exception>
    public static void EnsureNotInternal(string? secretId, string purpose)
    {
        if (IsInternal(secretId))
        {
            throw new ConfigurationException(
                "Это имя секрета занято самим центром — выберите другое.",
                $"{purpose}: имя секрета «{secretId}» принадлежит центру (ключ центра сертификации, лицензия или вход администратора).");
        }
    }
}
