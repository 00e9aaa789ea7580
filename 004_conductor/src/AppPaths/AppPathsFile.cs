/*
 * Reads a JSON object of string pairs from a fixed path into a case-insensitive dictionary,
 * returning an empty one when the file is missing, blank or holds JSON null.
 */
using System.Text.Json;

namespace PriroTec.Conductor.AppPaths;

/// <summary>JSON file mapping app name → project-relative folder.</summary>
public sealed class AppPathsFile
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public AppPathsFile(string path) { Path = path; }

    public string Path { get; }

    public IReadOnlyDictionary<string, string> Load()
    {
        if (!File.Exists(Path)) return Empty();
        var raw = File.ReadAllText(Path);
        if (string.IsNullOrWhiteSpace(raw)) return Empty();
        var map = JsonSerializer.Deserialize<Dictionary<string, string>>(raw, Json);
        // The copy gives OrdinalIgnoreCase lookups; two keys that differ only by case make this
        // constructor throw.
        return map is null ? Empty() : new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
    }

    private static Dictionary<string, string> Empty() => new(StringComparer.OrdinalIgnoreCase);
}
