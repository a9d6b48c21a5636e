namespace BackupManager.Core.Updates;

/// <summary>Where the description of the latest release of a product comes from.</summary>
public interface IUpdateSource
{
    /// <summary>
    /// The manifest of the latest release of <paramref name="product"/> (<c>hub</c> or <c>program</c>) as the
    /// update site publishes it: JSON with <c>version</c>, <c>releaseDate</c>, <c>file</c>, <c>sha256</c>, <c>signature</c>.
    /// </summary>
    Task<string> GetManifestAsync(string product, CancellationToken cancellationToken);
}
