/*
 * Loads one home's lanes JSON into flat project/lane seats and answers seat lookups.
 * LanesFile.Load returns a Missing config when the file is absent. Otherwise Parse deserializes
 * into private DTOs, and ToConfig flattens projects into LaneSeat records. Parsing throws
 * ContentFormatException for a non-null defaults block, root or apps keys under a project, or a
 * seat claudePath. Find matches project and lane case-insensitively after trimming. FindForLaunch
 * can also resolve a lane without a project, reporting ambiguity when candidates launch
 * differently.
 */
using System.Text.Json;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Parsed lanes file for one home.
/// Seat pairs are canonical; role/target/profile are optional per-seat metadata.
/// </summary>
public sealed record LanesConfig(bool Found, string SourcePath, IReadOnlyList<LaneSeat> Seats)
{
    /// <summary>
    /// Found is false only here. A parsed but empty file still reports Found as true.
    /// </summary>
    public static LanesConfig Missing(string path) => new(false, path, Array.Empty<LaneSeat>());
    public int Count => Seats.Count;
    public int RoleCount => Seats.Count(s => !string.IsNullOrWhiteSpace(s.Role));
    public string FileEvidence => Found ? ConductorMessages.Text("lane.ledger.evidence#found", ("path", SourcePath)) : ConductorMessages.Text("lane.ledger.evidence#missing", ("path", SourcePath));
    public static string NotLoadedEvidence => ConductorMessages.Text("lane.ledger.evidence#not.loaded");

    /// <summary>
    /// A blank project or lane returns null. If several seats match case-insensitively, for example
    /// "App" and "app", the first in Seats order wins.
    /// </summary>
    public LaneSeat? Find(string? project, string? lane)
    {
        var p = (project ?? string.Empty).Trim();
        var l = (lane ?? string.Empty).Trim();
        if (p.Length == 0 || l.Length == 0) return null;
        return Seats.FirstOrDefault(s =>
            string.Equals(s.Project, p, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(s.Lane, l, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Exactly one of the seat or the message is set, or neither when nothing matches.
    /// </summary>
    public LaneSeatMatch FindForLaunch(string? project, string? lane)
    {
        var l = (lane ?? string.Empty).Trim();
        if (l.Length == 0) return new LaneSeatMatch(null, null);
        // A given project never falls back to a lane-only search, so an unknown project yields no
        // seat and no message.
        if (!string.IsNullOrWhiteSpace(project))
            return new LaneSeatMatch(Find(project, l), null);
        var matches = Seats.Where(s => string.Equals(s.Lane, l, StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0) return new LaneSeatMatch(null, null);
        if (matches.Count == 1) return new LaneSeatMatch(matches[0], null);
        // Several seats sharing one lane are acceptable when they launch identically, and the
        // first seat is then used.
        var fingerprints = matches.Select(s => s.LaunchFingerprint).Distinct(StringComparer.Ordinal).ToList();
        if (fingerprints.Count == 1) return new LaneSeatMatch(matches[0], null);
        var projects = string.Join(", ", matches.Select(s => s.Project).OrderBy(p => p, StringComparer.Ordinal));
        // Example: lane "api" in projects "b" and "a" with different fingerprints gives count 2
        // and projects "a, b".
        return new LaneSeatMatch(null, ConductorMessages.Text("lane.seat.ambiguous#launch", ("lane", l), ("count", matches.Count), ("projects", projects)));
    }
}

/// <summary>Lanes file reader: one home scope, no cascade.</summary>
public sealed class LanesFile
{
    /// <summary>
    /// Web defaults match property names case-insensitively in camelCase, so keys such as
    /// "claudePath" bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public LanesFile(string path)   { Path = path; }
    public string Path { get; }

    public LanesConfig Load()   => !File.Exists(Path) ? LanesConfig.Missing(Path) : Parse(File.ReadAllText(Path), Path);

    /// <summary>Parses the project lanes of a single home document; rejected keys surface as content format errors.</summary>
    public static LanesConfig Parse(string json, string sourcePath)
    {
        // Blank text counts as a found file with no seats, unlike a missing file.
        if (string.IsNullOrWhiteSpace(json)) return new LanesConfig(true, sourcePath, Array.Empty<LaneSeat>());
        // The JSON literal null also yields an empty found config. Malformed JSON throws from the
        // deserializer.
        var dto = JsonSerializer.Deserialize<LanesDto>(json, Json);
        return dto is null ? new LanesConfig(true, sourcePath, Array.Empty<LaneSeat>()) : dto.ToConfig(sourcePath);
    }

    private sealed class LanesDto
    {
        public JsonElement? Defaults { get; set; }
        public Dictionary<string, ProjectDto>? Projects { get; set; }

        public LanesConfig ToConfig(string sourcePath)
        {
            // An explicit null defaults value is allowed, but any other value, even an empty
            // object, rejects the whole file.
            if (Defaults is { } defaultsElement && defaultsElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                throw new ContentFormatException(ConductorMessages.Text("lane.file.defaults.rejected", ("source", sourcePath)), null);
            var seats = new List<LaneSeat>();
            if (Projects is not null)
            {
                foreach (var (projectSlug, project) in Projects)
                {
                    // Blank slugs and null projects are skipped before their keys are checked.
                    if (string.IsNullOrWhiteSpace(projectSlug) || project is null) continue;
                    project.RejectOutOfScopeKeys(projectSlug, sourcePath);
                    if (project.Lanes is null) continue;
                    foreach (var (lane, rawSeat) in project.Lanes)
                    {
                        if (string.IsNullOrWhiteSpace(lane)) continue;
                        // Any throw here aborts the whole parse, so no partial config is returned.
                        if (!string.IsNullOrWhiteSpace(rawSeat?.ClaudePath))
                            throw new ContentFormatException(ConductorMessages.Text("lane.file.claude.path.rejected", ("project", projectSlug), ("lane", lane), ("source", sourcePath)), null);
                        // Project and lane are trimmed, blank metadata becomes null, and Enabled
                        // stays null when it is absent.
                        seats.Add(new LaneSeat(
                            projectSlug.Trim(), lane.Trim(),
                            NullIfBlank(rawSeat?.Role), NullIfBlank(rawSeat?.Target),
                            rawSeat?.Enabled, NullIfBlank(rawSeat?.Profile)));
                    }
                }
            }
            return new LanesConfig(true, sourcePath, seats);
        }

        private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private sealed class ProjectDto
    {
        /// <summary>
        /// Root and Apps are held as raw elements only so that their presence can be detected and
        /// rejected.
        /// </summary>
        public JsonElement? Root { get; set; }
        public JsonElement? Apps { get; set; }
        public Dictionary<string, SeatDto>? Lanes { get; set; }

        public void RejectOutOfScopeKeys(string projectSlug, string sourcePath)
        {
            var keys = new List<string>();
            // Both keys are gathered first, so one error names every offender, for example "root,
            // apps".
            if (Root is { } rootElement && rootElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                keys.Add("root");
            if (Apps is { } appsElement && appsElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
                keys.Add("apps");
            // A project without non-null root or apps passes unchanged.
            if (keys.Count == 0) return;
            throw new ContentFormatException(ConductorMessages.Text("lane.file.out.of.scope.keys",
                ("project", projectSlug), ("keys", string.Join(", ", keys)), ("source", sourcePath), ("where", MachineSettingKeys.Home)), null);
        }
    }

    private sealed class SeatDto
    {
        public string? Role { get; set; }
        public string? Target { get; set; }
        public string? ClaudePath { get; set; }
        public bool? Enabled { get; set; }
        public string? Profile { get; set; }
    }
}
