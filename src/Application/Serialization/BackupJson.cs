using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace BackupManager.Application.Serialization;

/// <summary>
/// The one JSON setting for every file exchanged with machines and every stored state: camelCase
/// names, enums written by name. Reading is tolerant: names in any case, enums by any of their
/// names (aliases included) or by number, numbers in quotes, comments and trailing commas.
/// </summary>
public static class BackupJson
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        // Cyrillic stays readable in the files; characters unsafe in HTML are still escaped.
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>Throws <see cref="JsonException"/> on malformed text, <see cref="NotSupportedException"/> on a type it cannot read.</summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
