using System.Text.Json;
using BackupManager.Core.Abstractions;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Pages;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// Secrets carried by a password-protected self-backup. The secret store may be bound to the
/// computer, so the backup also holds them as <c>hub/restore-secrets.json</c>; restored into the
/// data folder, that file is read into the store at the next start and deleted.
/// </summary>
public static class RestoredSecrets
{
    private const string FileName = "restore-secrets.json";

    /// <summary>The Hub's own secrets (CA key password, licence key, direct-receive code and certificate...).</summary>
    private static readonly string[] HubSecretIds =
    [
        "hub.ca.password", HubLicenseService.KeySecretId, HubSelfBackupSettings.PasswordSecretId,
        HubDirectAccess.CodeSecretId, HubDirectAccess.CertificateSecretId, PasswordResetModel.UsedKeysSecretId
    ];

    public static async Task ImportAsync(HubPaths paths, ISecretStore secrets, ILogger logger)
    {
        var path = Path.Combine(paths.DataDirectory, FileName);
        if (!File.Exists(path))
        {
            return;
        }

        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(path)) ?? [];
        foreach (var (id, value) in values)
            await secrets.SetAsync(id, value, CancellationToken.None);

        File.Delete(path);
        logger.LogWarning("Секреты из восстановленной копии центра перенесены в хранилище: {Count}, файл {Path} удалён", values.Count, path);
    }

    /// <summary>The JSON of every stored secret the Hub, its settings and its managed jobs name.</summary>
    public static async Task<string> ExportAsync(ISecretStore secrets, HubSettings settings, CancellationToken cancellationToken, IEnumerable<string> knownSecretIds)
    {
        var ids = HubSecretIds
            .Append(settings.Storage.PasswordSecretId)
            .Concat(settings.AdditionalStorages.Select(storage => storage.PasswordSecretId))
            .Append(settings.Telegram.BotTokenSecretId)
            .Append(settings.Max.TokenSecretId)
            .Append(settings.Email.PasswordSecretId)
            .Concat(knownSecretIds)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal);

        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            if (await secrets.GetAsync(id, cancellationToken) is { } value)
            {
                values[id] = value;
            }
        }

        return JsonSerializer.Serialize(values);
    }
}
