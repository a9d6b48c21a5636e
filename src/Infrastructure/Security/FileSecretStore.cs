using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using BackupManager.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Security;

/// <summary>
/// Secrets in files under <see cref="IAppPaths.SecretsDirectory"/>, one file per secret, AES-256-GCM
/// encrypted with a random key kept in <c>store.key</c> under <see cref="IAppPaths.StateDirectory"/>: outside
/// the folders that the Hub's own copy takes, so copied secret files stay bound to this machine. The folders
/// and the key are readable by the owner only; a file holds nonce, tag and cipher text, never the value itself.
/// </summary>
public sealed class FileSecretStore : ISecretStore
{
    private const string KeyFileName = "store.key";
    private const string Extension = ".secret";
    private const int NonceSize = 12, TagSize = 16;

    private readonly string _directory;
    private readonly string _keyDirectory;
    private readonly ILogger<FileSecretStore> _logger;
    private readonly Lazy<byte[]> _key;

    public FileSecretStore(IAppPaths paths, ILogger<FileSecretStore> logger)
    {
        _directory = paths.SecretsDirectory;
        _keyDirectory = paths.StateDirectory;
        _logger = logger;
        _key = new Lazy<byte[]>(LoadKey, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public async Task<string?> GetAsync(string secretId, CancellationToken cancellationToken)
    {
        var path = PathOf(secretId);
        byte[] content;
        try
        {
            content = await File.ReadAllBytesAsync(path, cancellationToken);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        if (content.Length < NonceSize + TagSize)
        {
            throw new CryptographicException($"Файл секрета «{secretId}» повреждён: {content.Length} байт.");
        }
        var plain = new byte[content.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(_key.Value, TagSize))
            aes.Decrypt(content.AsSpan(0, NonceSize), content.AsSpan(NonceSize + TagSize), content.AsSpan(NonceSize, TagSize),
                plain, Encoding.UTF8.GetBytes(secretId));
        return Encoding.UTF8.GetString(plain);
    }

    public async Task SetAsync(string secretId, string value, CancellationToken cancellationToken)
    {
        var plain = Encoding.UTF8.GetBytes(value);
        var content = new byte[NonceSize + TagSize + plain.Length];
        RandomNumberGenerator.Fill(content.AsSpan(0, NonceSize));
        using (var aes = new AesGcm(_key.Value, TagSize))
            aes.Encrypt(content.AsSpan(0, NonceSize), plain, content.AsSpan(NonceSize + TagSize), content.AsSpan(NonceSize, TagSize),
                Encoding.UTF8.GetBytes(secretId));
        var path = PathOf(secretId);
        var temporary = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        await File.WriteAllBytesAsync(temporary, content, cancellationToken);
        OwnerOnly(temporary);
        File.Move(temporary, path, overwrite: true);
        _logger.LogDebug("Секрет «{SecretId}» сохранён", secretId);
    }

    public Task DeleteAsync(string secretId, CancellationToken cancellationToken)
    {
        File.Delete(PathOf(secretId));
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string secretId, CancellationToken cancellationToken)
        => Task.FromResult(File.Exists(PathOf(secretId)));

    /// <summary>The id in hex, so any id (letter case included) is a safe and distinct file name.</summary>
    private string PathOf(string secretId)
    {
        ArgumentException.ThrowIfNullOrEmpty(secretId);
        return Path.Combine(_directory, Convert.ToHexStringLower(Encoding.UTF8.GetBytes(secretId)) + Extension);
    }

    /// <summary>
    /// Reads the store key, making it on first use. A new key is written beside and moved into place
    /// without overwriting, so two stores starting together end up with the same key. A key that an
    /// earlier version kept in the secrets folder is moved out of it, so its secrets stay readable.
    /// </summary>
    private byte[] LoadKey()
    {
        var path = Path.Combine(_keyDirectory, KeyFileName);
        var earlier = Path.Combine(_directory, KeyFileName);
        Directory.CreateDirectory(_directory);
        Directory.CreateDirectory(_keyDirectory);
        if (!File.Exists(path) && File.Exists(earlier))
        {
            OwnerOnly(_keyDirectory);
            File.Move(earlier, path);
        }
        if (!File.Exists(path))
        {
            OwnerOnly(_directory);
            OwnerOnly(_keyDirectory);
            var temporary = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            File.WriteAllBytes(temporary, RandomNumberGenerator.GetBytes(32));
            OwnerOnly(temporary);
            try
            {
                File.Move(temporary, path, overwrite: false);
                _logger.LogInformation("Ключ хранилища секретов создан: {Path}", path);
            }
            catch (IOException) when (File.Exists(path))
            {
                File.Delete(temporary);
            }
        }
        var key = File.ReadAllBytes(path);
        if (key.Length != 32)
        {
            throw new CryptographicException($"Ключ хранилища секретов {path} повреждён: {key.Length} байт вместо 32.");
        }
        return key;
    }

    /// <summary>
    /// Owner only: mode 0600/0700 on Unix; on Windows the folder's ACL, inherited by its files, keeps the
    /// owner, SYSTEM and Administrators and drops everyone else.
    /// </summary>
    private static void OwnerOnly(string path)
    {
        bool folder = Directory.Exists(path);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, folder
                ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                : UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return;
        }
        if (!folder)
        {
            return;
        }
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var account in new[]
        {
            WindowsIdentity.GetCurrent().User!,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
        })
        {
            security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        new DirectoryInfo(path).SetAccessControl(security);
    }
}
