namespace BackupManager.Core.Abstractions;

/// <summary>Protected store of passwords, tokens and keys, addressed by secret id.</summary>
public interface ISecretStore
{
    /// <summary>The value, or null when there is no such secret.</summary>
    Task<string?> GetAsync(string secretId, CancellationToken cancellationToken);
    Task SetAsync(string secretId, string value, CancellationToken cancellationToken);
    /// <summary>Removes the secret; a missing one is not an error.</summary>
    Task DeleteAsync(string secretId, CancellationToken cancellationToken);
    Task<bool> ExistsAsync(string secretId, CancellationToken cancellationToken);
}
