namespace BackupManager.Core.Naming;

/// <summary>
/// Canonical key of a client (company) name: case and spacing do not matter, so "ООО  Ромашка " and
/// "ооо ромашка" are one client. Stored in the Hub database as <c>client_key</c>.
/// </summary>
public static class ClientKey
{
    /// <summary>Trimmed, inner runs of white space made one space, lower case; null or blank → null.</summary>
    public static string? Normalize(string? clientName)
    {
        if (string.IsNullOrWhiteSpace(clientName))
        {
            return null;
        }
        var words = clientName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words).ToLowerInvariant();
    }

    /// <summary>True when both names give the same key (two blank names are the same: no client).</summary>
    public static bool Same(string? a, string? b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);
}
