// profile-sync aracinin yerine gecer (stand-in). Fiiller:
//   prepare --role R [--work-type W] [--scope S] [--stack K] --model-tier T [--project P]... [--exclude-skills a,b]
//           --target-dir D --editors E --api-base B   (PROFILE_SYNC_PAT ile gateway'den profili cozer, profil dosyalarini yazar)
//   mcp api --editors E --target-dir D --api-base B [--surface S] [--conductor-sandbox]   (PROFILE_SYNC_AGENT_PAT)
//   mcp conductor lane|coordinator --url U --editors E --target-dir D   (PROFILE_SYNC_LANE_PAT / _COORDINATOR_PAT)
//   mcp desktop-path
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

// Splits the arguments into bare verbs and --options, each option taking the next word unless that
// word starts with -- (then "true"); repeats are all kept, though Opt reads only the last. The
// space-joined verbs choose the action, and the exit code is 0, 2 for an unknown verb, or 1 for a
// caught argument, HTTP, IO or JSON error. prepare resolves a profile through gateway GETs and,
// for each editor, writes an instruction file plus one file per kept skill. The mcp verbs rewrite
// one entry of the mcpServers object in each editor's JSON file.
var opts = new Dictionary<string, List<string>>();
var verbs = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (!args[i].StartsWith("--")) { verbs.Add(args[i]); continue; }
    var name = args[i];
    var value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
    (opts.TryGetValue(name, out var list) ? list : opts[name] = []).Add(value);
}
string? Opt(string name) => opts.TryGetValue(name, out var v) ? v[^1] : null;
string Need(string name) => Opt(name) ?? throw new ArgumentException(name + " gerekli");
string[] Editors() => Need("--editors").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

try
{
    switch (string.Join(' ', verbs))
    {
        case "prepare": await PrepareAsync(); break;
        case "mcp api": McpApi(); break;
        case "mcp conductor lane": McpConductor("conductor-lane", Env("PROFILE_SYNC_LANE_PAT")); break;
        case "mcp conductor coordinator": McpConductor("conductor", Env("PROFILE_SYNC_COORDINATOR_PAT")); break;
        case "mcp desktop-path":
            var path = DesktopPath();
            Console.WriteLine(JsonSerializer.Serialize(new { platform = Platform(), path, exists = File.Exists(path), reason = (string?)null }));
            break;
        case "" when Opt("--version") is not null: Console.WriteLine(typeof(Program).Assembly.GetName().Version!.ToString(3)); break;
        default:
            Console.Error.WriteLine($"bilinmeyen fiil: '{string.Join(' ', verbs)}' (prepare | mcp api | mcp conductor lane|coordinator | mcp desktop-path)");
            return 2;
    }
    return 0;
}
catch (Exception e) when (e is ArgumentException or HttpRequestException or IOException or JsonException)
{
    Console.Error.WriteLine("profile-sync: " + e.Message);
    return 1;
}

// Profil gateway'den cozulur; her editor icin yonerge dosyasi ve (haric tutulanlar disinda) beceri dosyalari yazilir.
async Task PrepareAsync()
{
    using var http = new HttpClient { BaseAddress = new Uri(Need("--api-base").TrimEnd('/') + "/") };
    if (Env("PROFILE_SYNC_PAT") is { } pat) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pat);
    var query = string.Join('&', new[] { ("role", "--role"), ("workType", "--work-type"), ("scope", "--scope"), ("stack", "--stack"), ("modelTier", "--model-tier") }
        .Where(p => Opt(p.Item2) is not null).Select(p => p.Item1 + "=" + Uri.EscapeDataString(Opt(p.Item2)!)));
    var id = (long)(await GetAsync(http, "agent-config/profiles/resolve?" + query))["id"]!;
    var profile = (await GetAsync(http, "agent-config/profiles"))["items"]!.AsArray().First(p => (long?)p!["id"] == id)!;
    var known = (await GetAsync(http, "identity/projects"))["items"]!.AsArray().Select(p => (string?)p!["slug"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
    var projects = new List<string>();
    foreach (var p in opts.GetValueOrDefault("--project") ?? [])
        if (known.Contains(p)) projects.Add(p);
        else Console.Error.WriteLine($"UYARI (proje): {p} gateway'de yok, atlandi");
    var excluded = (Opt("--exclude-skills") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var skills = profile["skills"]!.AsArray().Select(s => (string)s!).Where(s => !excluded.Contains(s)).ToList();
    var groups = profile["instructionGroups"]!.AsArray().Select(s => (string)s!).ToList();
    var target = Need("--target-dir");
    var body = $"# Profil {id}: {profile["role"]} / {profile["workType"]} / {profile["scope"]} / {profile["stack"]} / {profile["modelTier"]}\n\n"
        + $"Yonerge gruplari: {string.Join(", ", groups)}\n" + (projects.Count > 0 ? $"Projeler: {string.Join(", ", projects)}\n" : "")
        + $"Beceriler: {string.Join(", ", skills)}\n";
    foreach (var editor in Editors())
    {
        var cursor = editor.Equals("cursor", StringComparison.OrdinalIgnoreCase);
        Write(Path.Combine(target, cursor ? ".cursor/rules/profile.mdc" : "CLAUDE.md"), body);
        var skillRoot = Path.Combine(target, cursor ? ".cursor/rules" : ".claude/skills");
        // Onceki hazirliktan kalan ama artik secilmeyen beceriler silinir.
        if (!cursor && Directory.Exists(skillRoot))
            foreach (var old in Directory.GetDirectories(skillRoot).Where(d => !skills.Contains(Path.GetFileName(d)))) Directory.Delete(old, true);
        foreach (var skill in skills)
            Write(cursor ? Path.Combine(skillRoot, skill + ".mdc") : Path.Combine(skillRoot, skill, "SKILL.md"),
                $"---\nname: {skill}\ndescription: Profil {id} becerisi {skill}\n---\n\n{skill} becerisi ({profile["role"]}, {profile["stack"]}).\n");
    }
    Console.WriteLine($"prepare: profil {id}, {skills.Count} beceri, editorler {Need("--editors")} -> {target}");
}

// API yuzeyi: mcp ise agent-ops ve knowledge-base girdileri yazilir (yoksa silinir); sandbox ise .agent-runtime.json.
void McpApi()
{
    var origin = Need("--api-base").TrimEnd('/');
    if (origin.EndsWith("/api", StringComparison.OrdinalIgnoreCase)) origin = origin[..^4];
    var surfaces = (Opt("--surface") ?? "mcp").Split(',', StringSplitOptions.TrimEntries);
    var pat = Env("PROFILE_SYNC_AGENT_PAT");
    foreach (var editor in Editors())
        foreach (var server in new[] { "agent-ops", "knowledge-base" })
            SetServer(editor, server, surfaces.Contains("mcp") ? Entry($"{origin}/mcp/{server}", pat) : null);
    if (surfaces.Contains("sandbox"))
        Write(Path.Combine(Need("--target-dir"), ".agent-runtime.json"), new JsonObject
        {
            ["apiBase"] = Need("--api-base"), ["agentOpsUrl"] = $"{origin}/mcp/agent-ops", ["knowledgeBaseUrl"] = $"{origin}/mcp/knowledge-base",
            ["token"] = pat, ["conductorSandbox"] = Opt("--conductor-sandbox") is not null,
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    Console.WriteLine($"mcp api: {string.Join(",", surfaces)} -> {Need("--target-dir")}");
}

void McpConductor(string server, string? pat)
{
    foreach (var editor in Editors()) SetServer(editor, server, Entry(Need("--url"), pat));
    Console.WriteLine($"mcp conductor: {server} -> {Need("--target-dir")}");
}

static JsonObject Entry(string url, string? pat)
{
    var entry = new JsonObject { ["type"] = "http", ["url"] = url };
    if (pat is not null) entry["headers"] = new JsonObject { ["Authorization"] = "Bearer " + pat };
    return entry;
}

// Editorun MCP dosyasinda tek sunucu girdisini yazar ya da siler; diger girdilere dokunulmaz.
void SetServer(string editor, string server, JsonObject? entry)
{
    var file = editor.ToLowerInvariant() switch
    {
        "cursor" => Path.Combine(Need("--target-dir"), ".cursor", "mcp.json"),
        "trae" => Path.Combine(Need("--target-dir"), ".trae", "mcp.json"),
        "claude-desktop" => DesktopPath(),
        _ => Path.Combine(Need("--target-dir"), ".mcp.json"),
    };
    var root = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
    var servers = root["mcpServers"] as JsonObject ?? (JsonObject)(root["mcpServers"] = new JsonObject());
    if (entry is null) servers.Remove(server); else servers[server] = entry;
    Write(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
}

static async Task<JsonNode> GetAsync(HttpClient http, string path)
{
    using var response = await http.GetAsync(path);
    var text = await response.Content.ReadAsStringAsync();
    var root = JsonNode.Parse(text);
    if (!response.IsSuccessStatusCode || root?["succeeded"]?.GetValue<bool>() != true)
        throw new HttpRequestException($"GET {path}: {(int)response.StatusCode} {root?["message"] ?? text}");
    return root["result"]!;
}

static void Write(string path, string text)
{
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    File.WriteAllText(path, text);
}

static string Platform() => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

// Claude Desktop yapilandirma dosyasinin platforma gore yeri.
static string DesktopPath() =>
    OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json")
    : OperatingSystem.IsMacOS() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Claude", "claude_desktop_config.json")
    : Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"), "Claude", "claude_desktop_config.json");
