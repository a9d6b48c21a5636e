using System.Globalization;
using System.Reflection;

namespace BackupManager.Core;

/// <summary>Facts about this build of the product.</summary>
public static class ProductRelease
{
    /// <summary>
    /// Release date of this build, from the assembly metadata "ReleaseDate" (ISO 8601, e.g.
    /// <c>&lt;AssemblyMetadata Include="ReleaseDate" Value="2025-06-01" /&gt;</c>); null when the build
    /// does not carry one.
    /// </summary>
    public static DateTimeOffset? Date { get; } = Read();

    private static DateTimeOffset? Read()
    {
        var text = typeof(ProductRelease).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ReleaseDate")?.Value;
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date) ? date : null;
    }
}
