/*
 * Writes env.json for a run set and reads back two values from it. Write overwrites the file with
 * camel-cased, indented JSON in which enums are written as strings. The two readers return null
 * rather than throwing when the file, section or field is missing or the JSON is malformed.
 */
using System.Text.Json;
using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration.Cli;

/// <summary>
/// Kume dizinine <c>env.json</c>: disk config, efektif config, uyarilar, motor kimligi ve beyanli ornekleme.
/// Turetim, kumeler arasi kurulum izini (config hash'i, efektif pencere) buradan okur.
/// </summary>
public static class CliEnvironmentRecord
{
    public const string FileName = "env.json";

    /// <summary>
    /// Creates the directory if needed and replaces any existing file. It returns the full path
    /// that was written.
    /// </summary>
    public static string Write(
        string runRootDir, string model, LoadConfigSnapshot diskConfig, IReadOnlyDictionary<string, string>? effectiveConfig,
        IReadOnlyList<string> warnings, IReadOnlyDictionary<string, string>? runtimeIdentity, string? samplingDeclared)
    {
        Directory.CreateDirectory(runRootDir);
        var path = Path.Combine(runRootDir, FileName);
        // The write time is taken at serialization. Sampling is written only when declared and is
        // then marked as "beyan" evidence, otherwise it is null.
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            model,
            writtenUtc = DateTimeOffset.UtcNow,
            diskConfig,
            effectiveConfig,
            warnings,
            runtime = runtimeIdentity,
            sampling = samplingDeclared is null ? null : new { declared = samplingDeclared, evidence = "beyan" },
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        }));
        return path;
    }

    /// <summary>
    /// The hash is returned only when it is a non-empty string. An empty or non-string value reads
    /// as null.
    /// </summary>
    public static string? ReadDiskConfigHash(string runSetDir) =>
        Read(runSetDir, "diskConfig", "contentHash") is { ValueKind: JsonValueKind.String } v && v.GetString() is { Length: > 0 } h ? h : null;

    /// <summary>
    /// The context length is stored as a string and parsed here, so a non-numeric value yields
    /// null.
    /// </summary>
    public static long? ReadEffectiveContextLength(string runSetDir) =>
        Read(runSetDir, "effectiveConfig", EffectiveConfigValidation.ContextLengthKey) is { ValueKind: JsonValueKind.String } v
        && long.TryParse(v.GetString(), out var n) ? n : null;

    /// <summary>
    /// Returns null for a missing file, invalid JSON, a section that is not an object, or a missing
    /// field. The element is cloned so it stays usable after the parsed document is gone.
    /// </summary>
    private static JsonElement? Read(string runSetDir, string section, string field)
    {
        var path = Path.Combine(runSetDir, FileName);
        if (!File.Exists(path)) return null;
        try
        {
            var root = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            return root.TryGetProperty(section, out var s) && s.ValueKind == JsonValueKind.Object && s.TryGetProperty(field, out var v)
                ? v.Clone() : null;
        }
        catch (JsonException) { return null; }
    }
}
