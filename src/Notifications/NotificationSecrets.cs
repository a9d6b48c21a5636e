using System.Text.RegularExpressions;
using BackupManager.Core.Errors;
using BackupManager.Core.Security;

namespace BackupManager.Hub.Notifications;

/// <summary>
///     Настроенные имена секретов канала уведомлений. Вместо самих токенов и паролей Центр и
///     панель хранят и передают имена.
/// </summary>
public static partial class NotificationSecrets
{
    /// <summary>Имя секрета в Центре: hub.telegram.&lt;имяКанала&gt;, hub.max.&lt;…&gt; или hub.email.&lt;…&gt;.</summary>
    [GeneratedRegex("^hub\\.(telegram|max|email)\\.[a-z0-9_-]{1,40}$")]
    private static partial Regex HubPattern();

    /// <summary>
    ///     Имя секрета в панели: licenses.notify.telegram.&lt;имяАккаунта&gt;,
    ///     licenses.notify.max.&lt;…&gt; или licenses.notify.email.&lt;…&gt;.
    /// </summary>
    [GeneratedRegex("^licenses\\.notify\\.(telegram|max|email)\\.[a-z0-9_-]{1,40}$")]
    private static partial Regex PanelPattern();

    /// <summary>Проверяет имя секрета Центра: не внутреннее, в нужном пространстве имён и в допустимом виде.</summary>
    /// <exception cref="ConfigurationException">Внутреннее или неверное имя.</exception>
    public static string EnsureHub(string? secretId, string purpose)
    {
        // The tail allows only lowercase Latin letters, digits, "_" and "-", 1 to 40 characters,
        // so "hub.email.Main" is rejected.
        return Ensure(secretId, HubPattern(),
            "hub.telegram.…, hub.max.… или hub.email.…", purpose);
    }

    /// <summary>
    ///     Проверяет имя секрета панели. Имя, под которым лежит закрытый ключ подписи лицензий,
    ///     отвергается: его нельзя использовать как токен или пароль.
    /// </summary>
    public static string EnsurePanel(string? secretId, string vendorKeySecretId, string purpose)
    {
        // The typed name is trimmed and compared case-insensitively, and the signing key name is
        // compared as given. This runs before the pattern check, so a name that matches the panel
        // pattern is still refused if it collides.
        if (string.Equals(secretId?.Trim(), vendorKeySecretId, StringComparison.OrdinalIgnoreCase))
            throw new ConfigurationException(
                "Под этим именем хранится закрытый ключ DralaRex — его нельзя использовать как токен или пароль.",
                $"{purpose}: имя секрета «{secretId}» совпадает с ключом подписи лицензий.");

        return Ensure(secretId, PanelPattern(),
            "licenses.notify.telegram.…, licenses.notify.max.… или licenses.notify.email.…",
            purpose);
    }

    private static string Ensure(string? secretId, Regex pattern, string expected, string purpose)
    {
        // The internal-name check sees the raw value, before trimming, and raises its own error
        // ahead of the shape check.
        SecretIds.EnsureNotInternal(secretId, purpose);
        // Null becomes empty and fails the pattern, because the prefix is required. A missing name
        // therefore ends in ConfigurationException.
        var value = secretId?.Trim() ?? string.Empty;
        if (!pattern.IsMatch(value))
            throw new ConfigurationException(
                "Имя секрета для уведомлений задано неверно — исправьте его в файле настроек.",
                $"{purpose}: имя секрета «{secretId}» не подходит, " +
                $"ожидается {expected} (строчные латинские буквы, цифры, «_» и «-»).");

        // The trimmed name is returned, so callers keep the normalized form rather than the input.
        return value;
    }
}
