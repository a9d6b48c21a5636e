namespace BackupManager.Core.Storage;

/// <summary>
/// Paths on a storage: '/'-separated, absolute, without a trailing '/' ("/", "/reports", "/a/b.json").
/// Backslashes count as separators; "." and ".." are kept as names, never resolved.
/// </summary>
public static class RemotePath
{
    /// <summary>"a\\b//c/" → "/a/b/c"; blank → "/".</summary>
    public static string Normalize(string path)
    {
        var parts = (path ?? string.Empty).Trim().Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        return "/" + string.Join('/', parts);
    }

    /// <summary>("/a", "b/c") → "/a/b/c"; the right part is always taken as relative.</summary>
    public static string Combine(string left, string right) => Normalize(left + "/" + right);

    /// <summary>"/a/b.json" → "b.json"; "/" → "".</summary>
    public static string GetFileName(string path)
    {
        var normalized = Normalize(path);
        return normalized[(normalized.LastIndexOf('/') + 1)..];
    }

    /// <summary>"/a/b.json" → "/a"; "/a" and "/" → "/".</summary>
    public static string GetParent(string path)
    {
        var normalized = Normalize(path);
        var cut = normalized.LastIndexOf('/');
        return cut <= 0 ? "/" : normalized[..cut];
    }
}
