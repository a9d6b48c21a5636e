/*
 * Issues and checks secret names for hub job passwords: NewId appends a fresh GUID in its 32-digit
 * lowercase form, which the pattern accepts, and IsValid also rejects names SecretIds treats as
 * internal.
 */
using System.Text.RegularExpressions;
using BackupManager.Core.Errors;
using BackupManager.Core.Security;

namespace BackupManager.Hub.Services;

/// <summary>
/// Пароль задания центра лежит под именем <c>hubjob.{32 hex}</c>.
/// </summary>
public static partial class HubJobSecrets
{
    [GeneratedRegex(@"^hubjob\.[0-9a-f]{32}$")]
    private static partial Regex Pattern();

    public static string NewId()
    {
        return "hubjob." + Guid.NewGuid().ToString("N");
    }

    public static bool IsValid(string? secretId)
    {
        return secretId is not null && Pattern().IsMatch(secretId) && !SecretIds.IsInternal(secretId);
    }

    /// <summary>
    /// The SecretIds check runs first; only if it does not throw does the pattern decide, and a
    /// valid name is returned unchanged.
    /// </summary>
    public static string Ensure(string? secretId, string purpose)
    {
        SecretIds.EnsureNotInternal(secretId, purpose);
        if (!IsValid(secretId))
        {
            throw new ConfigurationException("Пароль задания записан под чужим именем — центр такое имя не выдаёт. Сохраните задание заново.", $"{purpose}: имя секрета «{secretId}» не подходит, ожидается «hubjob.» и 32 шестнадцатеричных знака.");
        }
        return secretId!;
    }
}
