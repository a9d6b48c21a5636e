namespace BackupManager.Core.Naming;

/// <summary>Names of files the product writes to storages.</summary>
public static class ArchiveNaming
{
    private static readonly char[] Invalid = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>
    /// A job or machine name made safe for a file name on every platform and protocol: characters
    /// that are not allowed and control characters become '_', spaces and dots at the ends go;
    /// nothing left gives "_". "Бухгалтерия: 1С" → "Бухгалтерия_ 1С".
    /// </summary>
    public static string SanitizeJobName(string name)
    {
        var chars = (name ?? string.Empty)
            .Select(c => char.IsControl(c) || Array.IndexOf(Invalid, c) >= 0 ? '_' : c)
            .ToArray();
        var result = new string(chars).Trim(' ', '.');
        return result.Length == 0 ? "_" : result;
    }
}
