// Gateway sunucusunun yerine gecer (stand-in): /api altinda agent-ops (gorev, faz, soru, zaman cizelgesi, issue, bekleyen,
// istemci surumleri, calisma alani, tur/build ozetleri, oturum maliyetleri), agent-config profilleri, phase-templates,
// identity (projeler, PAT dogrulama/profilleri/kiralama, cihaz akisi) ve /mcp/agent-ops MCP araci take_over_phase.
// Yanitlar {succeeded,result,code,message} zarfindadir; veri gateway.json'dan ve gonderilenlerden gelir.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GatewayStub;
using static GatewayStub.Store;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddMcpServer().WithHttpTransport(o => o.Stateless = true).WithTools<AgentOpsTools>();
var app = builder.Build();
var store = app.Services.GetRequiredService<Store>();
string[] terminal = ["done", "cancelled", "N/A"];

// Zarf kilit icinde hemen yaziya dokulur (canli veri agaci kilit disinda okunmaz).
IResult Envelope(int status, object? body) => Results.Text(JsonSerializer.Serialize(body, JsonSerializerOptions.Web), "application/json", statusCode: status);
IResult Ok(object? result) => Envelope(200, new { succeeded = true, result, code = (string?)null, message = (string?)null });
IResult Fail(int status, string code, string message) => Envelope(status, new { succeeded = false, result = (object?)null, code, message });
IResult Locked(Func<IResult> f) { lock (store.Gate) return f(); }

// MCP ucu da gecerli PAT ister.
app.Use(async (http, next) =>
{
    if (http.Request.Path.StartsWithSegments("/mcp") && store.Caller(http) is null) { http.Response.StatusCode = 401; return; }
    await next();
});

var open = app.MapGroup("/api");
var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
    store.Caller(ctx.HttpContext) is null ? Fail(401, "auth.unauthorized", "gecerli bir PAT gerekli") : await next(ctx));

// ---- agent-ops: gorevler ----
IEnumerable<JsonObject> Phases(JsonObject t) => (t["phases"] as JsonArray ?? []).OfType<JsonObject>();
string Progress(JsonObject p) => $"{(p["checklist"] as JsonArray ?? []).Count(c => Truthy(c?["isDone"]))}/{(p["checklist"] as JsonArray ?? []).Count}";

api.MapGet("agent-ops/tasks", (HttpRequest r) => Locked(() =>
{
    var q = r.Query;
    var statuses = q["status"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    var rows = store.List("tasks").OfType<JsonObject>().Where(t =>
        (statuses.Length == 0 || statuses.Any(s => Is(t["status"], s)))
        && (q["project"].Count == 0 || Is(t["project"], q["project"]))
        && (q["app"].Count == 0 || Is(t["app"], q["app"]))
        && (q["openOnly"] != "true" || !terminal.Any(s => Is(t["status"], s)))
        && (q["q"].Count == 0 || $"{Str(t["title"])} {Str(t["taskRef"])}".Contains(q["q"].ToString(), StringComparison.OrdinalIgnoreCase))).ToList();
    var sortBy = q["sortBy"].Count == 0 ? "number" : q["sortBy"].ToString();
    rows.Sort((a, b) => Compare(a[sortBy], b[sortBy]) * (q["sortOrder"] == "desc" ? -1 : 1));
    var limit = Math.Clamp(int.TryParse(q["limit"], out var l) ? l : 50, 1, 200);
    var offset = Math.Max(0, int.TryParse(q["offset"], out var o) ? o : 0);
    var items = rows.Skip(offset).Take(limit).Select(t =>
    {
        var row = Without(t, "phases");
        row["phaseCount"] = Phases(t).Count();
        row["doneCount"] = Phases(t).Count(p => Is(p["status"], "done"));
        row["reviewCount"] = Phases(t).Count(p => Is(p["status"], "review"));
        return row;
    }).ToList();
    return Ok(new { items, total = rows.Count });
}));

api.MapGet("agent-ops/tasks/{id}/phases", (string id) => Locked(() => store.Task(id) is { } t
    ? Ok(Phases(t).Select(p => new
    {
        number = (int?)p["number"], name = Str(p["name"]), role = Str(p["role"]), status = Str(p["status"]),
        hasCheckpoint = Truthy(p["hasCheckpoint"]), scope = Str(p["scope"]) ?? "", workType = Str(p["workType"]) ?? "",
        stack = Str(p["stack"]) ?? "", checklistProgress = Progress(p), dependsOn = (int?)p["dependsOn"],
    }).ToList())
    : Fail(404, "task.not.found", $"gorev yok: {id}")));

api.MapGet("agent-ops/tasks/{id}/phases/{m:int}", (string id, int m) => Locked(() =>
{
    var t = store.Task(id);
    if (Phase(t, m) is not { } p) return Fail(404, "phase.not.found", $"faz yok: {id}/{m}");
    var detail = Without(p, "questions", "events");
    detail["taskContext"] = new JsonObject
    {
        ["taskNumber"] = t!["number"]?.DeepClone(), ["project"] = Str(t["project"]), ["app"] = Str(t["app"]) ?? "",
        ["module"] = Str(t["module"]) ?? "", ["projectNumber"] = t["projectNumber"]?.DeepClone(), ["taskRef"] = Str(t["taskRef"]),
    };
    return Ok(detail);
}));

api.MapGet("agent-ops/tasks/{id}/phases/{m:int}/questions", (string id, int m) => Locked(() =>
{
    if (Phase(store.Task(id), m) is not { } p) return Fail(404, "phase.not.found", $"faz yok: {id}/{m}");
    var qs = (p["questions"] as JsonArray ?? []).OfType<JsonObject>().ToList();
    var open = qs.Where(x => Str(x["answeredAt"]) is null).ToList();
    return Ok(new { total = qs.Count, unanswered = open.Count, unansweredBlocking = open.Count(x => Truthy(x["blocking"])), questions = qs });
}));

api.MapGet("agent-ops/tasks/{id}/timeline", (string id) => Locked(() => store.Task(id) is { } t
    ? Ok(new { taskRef = Str(t["taskRef"]), project = Str(t["project"]),
        phases = Phases(t).Select(p => new { number = (int?)p["number"], events = p["events"] ?? new JsonArray() }).ToList() })
    : Fail(404, "task.not.found", $"gorev yok: {id}")));

// ---- agent-ops: issue'lar ----
IEnumerable<JsonObject> Issues(string project) => store.List("issues").OfType<JsonObject>().Where(i => Is(i["project"], project));
object Detail(JsonObject i) => new { issue = Without(i, "criteria", "links", "works"), criteria = i["criteria"] ?? new JsonArray(), links = i["links"] ?? new JsonArray() };
string[] flags = ["awaitingReacceptance", "awaitingAnalyst", "awaitingCriterionApproval", "uncoveredCriteria", "awaitingRejectionFollowUp", "awaitingAnswer", "unapprovedCriteria"];

api.MapGet("agent-ops/issues/{project}", (string project, HttpRequest r) => Locked(() =>
{
    var q = r.Query;
    var rows = Issues(project).Where(i =>
        (q["progress"].Count == 0 || Is(i["progress"], q["progress"]))
        && (q["acceptance"].Count == 0 || Is(i["acceptanceVerdict"], q["acceptance"]))
        && (q["includeArchived"] == "true" || Str(i["archivedAt"]) is null)
        && flags.All(f => q[f].Count == 0 || (f == "unapprovedCriteria" && i[f] is null
            ? (int?)i["criteriaApproved"] < (int?)i["criteriaTotal"] : Truthy(i[f])) == (q[f] == "true"))).ToList();
    var limit = int.TryParse(q["limit"], out var l) ? l : rows.Count;
    return Ok(new { items = rows.Take(limit).Select(i => Without(i, "criteria", "links", "works")).ToList(), total = rows.Count });
}));

api.MapGet("agent-ops/issues/{project}/ref/{issueRef}", (string project, string issueRef) => Locked(() =>
    Issues(project).FirstOrDefault(i => Is(i["issueRef"], issueRef)) is { } i ? Ok(Detail(i)) : Fail(404, "issue.not.found", $"issue yok: {issueRef}")));

api.MapGet("agent-ops/issues/{project}/issue", (string project, string? externalRef, string? source, int? number) => Locked(() =>
    Issues(project).FirstOrDefault(i => externalRef is not null ? Is(i["externalRef"], externalRef) || Is(i["issueRef"], externalRef)
        : Is(i["source"], source) && (int?)i["number"] == number) is { } i
        ? Ok(Detail(i)) : Fail(404, "issue.not.found", $"issue yok: {externalRef ?? source + "#" + number}")));

api.MapGet("agent-ops/issues/{project}/ref/{issueRef}/works", (string project, string issueRef) => Locked(() =>
    Issues(project).FirstOrDefault(i => Is(i["issueRef"], issueRef)) is { } i ? Ok(i["works"] ?? new JsonArray()) : Fail(404, "issue.not.found", $"issue yok: {issueRef}")));

// ---- agent-ops: bekleyenler (yanitsiz faz sorulari + veri dosyasindaki kalemler) ----
// Gateway'in kuyruklari; kb-candidates bilgi tabanindan gelir, o sunulmadigindan okunamaz (read:false) ve kapsama eksik kalir.
string[] queues = ["checkpoint", "question", "review", "issue-answer", "kb-candidates", "criterion-approval"];
api.MapGet("agent-ops/pending", (string project, int? limit) => Locked(() =>
{
    var questions = store.List("tasks").OfType<JsonObject>().Where(t => Is(t["project"], project)).SelectMany(t => Phases(t).SelectMany(p =>
        (p["questions"] as JsonArray ?? []).OfType<JsonObject>().Where(x => Str(x["answeredAt"]) is null).Select(x => (JsonNode)new JsonObject
        {
            ["key"] = $"{Str(t["taskRef"])}/{Str(p["number"])}/{Str(x["ordinal"])}", ["group"] = "tasks", ["kind"] = "question",
            ["address"] = new JsonObject { ["taskRef"] = Str(t["taskRef"]), ["phaseNumber"] = p["number"]?.DeepClone(), ["questionOrdinal"] = x["ordinal"]?.DeepClone() },
            ["title"] = Str(x["text"]) ?? Str(p["name"]), ["context"] = Str(t["title"]), ["answerOwner"] = Str(x["answerOwner"]),
            ["blocking"] = Truthy(x["blocking"]), ["waitingSince"] = Str(x["askedAt"]), ["owner"] = Str(p["role"]),
        })));
    var all = questions.Concat(store.List("pending").OfType<JsonObject>().Where(i => Is(i["project"], project)).Select(i => (JsonNode)Without(i, "project"))).ToList();
    var items = all.Take(limit ?? all.Count).ToList();
    var sources = queues.Select(kind => kind == "kb-candidates"
        ? new { kind, read = false, count = 0, total = (int?)null, failure = (object?)new { code = "kb.unavailable", message = "bilgi tabani sunulmuyor" } }
        : new { kind, read = true, count = items.Count(i => Str(i!["kind"]) == kind), total = (int?)all.Count(i => Str(i!["kind"]) == kind), failure = (object?)null }).ToList();
    var coverage = sources.All(s => s.read) ? "complete" : "partial";
    return Ok(new { project, items, sources, coverage, readAt = DateTimeOffset.UtcNow });
}));

open.MapGet("agent-ops/client-versions", () => Locked(() => Ok(store.Data["clientVersions"])));

api.MapGet("agent-ops/workspace/{project}/item", (string project, string key) => Locked(() =>
    (store.Data["workspace"]?[project] as JsonArray ?? []).Any(k => Str(k) == key)
        ? Ok(new { project, key }) : Fail(404, "workspace.item.not.found", $"calisma alani kalemi yok: {key}")));

// ---- agent-ops: gonderilen ozetler ve maliyetler (saklanir, listelenir) ----
Dictionary<string, JsonNode> Bag(string kind, string project)
{
    var name = kind + "/" + project;
    return store.Posted.TryGetValue(name, out var bag) ? bag : store.Posted[name] = [];
}
string Upsert(string kind, string project, string? key, JsonNode body)
{
    var bag = Bag(kind, project);
    var created = !bag.ContainsKey(key ?? "");
    bag[key ?? ""] = body.DeepClone();
    return created ? "created" : "updated";
}
foreach (var (kind, key) in new[] { ("turn-summaries", "dispatchId"), ("build-summaries", "jobId") })
{
    api.MapPost($"agent-ops/{kind}/{{project}}", (string project, JsonObject body) => Locked(() =>
        Str(body[key]) is { Length: > 0 } id ? Results.Json(new { status = Upsert(kind, project, id, body) }) : Results.BadRequest(new { status = "rejected", message = key + " gerekli" })));
    api.MapGet($"agent-ops/{kind}/{{project}}", (string project) => Locked(() => Ok(new { items = Bag(kind, project).Values.ToList() })));
}
api.MapPost("agent-ops/session-costs/{project}", (string project, JsonObject body) => Locked(() => Results.Json(new
{
    sessions = (body["sessions"] as JsonArray ?? []).Select(s => new { sessionId = Str(s?["sessionId"]), status = Upsert("session-costs", project, Str(s?["sessionId"]), s!) }).ToList(),
})));
api.MapGet("agent-ops/session-costs/{project}", (string project) => Locked(() => Ok(new { sessions = Bag("session-costs", project).Values.ToList() })));
api.MapDelete("agent-ops/session-costs/{project}/sessions/{id}", (string project, string id) => Locked(() =>
    Results.Json(new { sessionId = id, removedRows = Bag("session-costs", project).Remove(id, out var s) ? (s["rows"] as JsonArray)?.Count ?? 0 : 0 })));

// ---- agent-config ve phase-templates ----
api.MapGet("agent-config/profiles", () => Locked(() => Ok(new { items = store.List("profiles") })));
api.MapGet("agent-config/profiles/resolve", (string role, string? workType, string? scope, string? stack, string? modelTier) => Locked(() =>
{
    // Bos alan her degeri kapsar; en cok tam eslesen etkin profil secilir.
    int? Score(JsonNode p)
    {
        var score = 0;
        foreach (var (field, want) in new[] { ("workType", workType), ("scope", scope), ("stack", stack), ("modelTier", modelTier) })
        {
            var have = Str(p[field]);
            if (string.IsNullOrEmpty(have) || have == "*") continue;
            if (!string.Equals(have, want, StringComparison.OrdinalIgnoreCase)) return null;
            score++;
        }
        return score;
    }
    var best = store.List("profiles").Where(p => Is(p!["role"], role) && Is(p["status"], "active") && Score(p) is not null).MaxBy(p => Score(p!));
    return best is null ? Fail(404, "profile.not.resolved", $"profil cozulemedi: {role}/{workType}/{scope}/{stack}/{modelTier}")
        : Ok(new { id = (long?)best["id"], role = Str(best["role"]), workType = Str(best["workType"]) ?? "", scope = Str(best["scope"]) ?? "",
            stack = Str(best["stack"]) ?? "", status = Str(best["status"]), modelTier = Str(best["modelTier"]) ?? "" });
}));
api.MapGet("phase-templates/subject-items", () => Locked(() => Ok(new { items = store.List("subjectItems") })));

// ---- identity ----
api.MapGet("identity/projects", () => Locked(() => Ok(new { items = store.List("projects") })));
api.MapGet("identity/projects/accessible", (HttpContext http) => Locked(() =>
    Ok(new { items = store.List("projects").Where(p => Covers(store.Caller(http), Str(p!["slug"])!)).ToList() })));
api.MapGet("identity/pat/profiles", () => Locked(() => Ok(store.List("patProfiles").OfType<JsonObject>().Select(p => Without(p, "scopes")).ToList())));

open.MapPost("identity/pat/validate", (JsonObject body) => Locked(() =>
{
    var pat = store.Pat(Str(body["credential"]));
    return Ok(new
    {
        valid = pat is not null, userId = (long?)pat?["userId"], scopes = pat is null ? null : string.Join(' ', Scopes(pat)),
        machineId = Str(pat?["machineId"]), audience = Str(pat?["audience"]), userName = Str(pat?["userName"]), keyId = Str(pat?["keyId"]),
    });
}));

// PAT kiralama: ust PAT (Bearer) gecerli ve pat-issue kapsamli olmali; cocuk onun kapsamlarini alir.
open.MapPost("identity/pat/lease", (HttpContext http, JsonObject body) => Locked(() =>
{
    var parent = store.Caller(http);
    if (parent is null) return Fail(401, "auth.unauthorized", "ust PAT gecersiz");
    if (!Scopes(parent).Any(s => s.EndsWith(":admin:pat-issue"))) return Fail(403, "pat.issue.forbidden", "ust PAT admin:pat-issue tasimiyor");
    var child = store.Mint(null, Scopes(parent).Where(s => !s.EndsWith(":admin:pat-issue")), (int?)body["ttlSeconds"] ?? store.PatSeconds, parent, Str(parent["machineId"]), Str(body["name"]));
    return Ok(new { token = Str(child["token"]), keyId = Str(child["keyId"]), expiresAt = Str(child["expiresAt"]) });
}));
open.MapPost("identity/pat/lease/revoke", (HttpContext http, JsonObject body) => Locked(() =>
{
    if (store.Caller(http) is null) return Fail(401, "auth.unauthorized", "ust PAT gecersiz");
    var pat = store.Minted.FirstOrDefault(p => Is(p["keyId"], Str(body["keyId"])) && !Truthy(p["revoked"]));
    if (pat is not null) pat["revoked"] = true;
    return Ok(new { revoked = pat is not null });
}));

// ---- cihaz akisi: duz bir giris yerine gecer; dogrulama adresini acmak onaydir ----
open.MapPost("identity/device/authorize", (HttpContext http, JsonObject body) => Locked(() =>
{
    var deviceCode = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    var userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).Insert(4, "-");
    store.Flows[deviceCode] = new JsonObject
    {
        ["userCode"] = userCode, ["status"] = "pending", ["request"] = body.DeepClone(),
        ["expiresAt"] = DateTimeOffset.UtcNow.AddSeconds(store.DeviceSeconds).ToString("O"),
    };
    var uri = $"{http.Request.Scheme}://{http.Request.Host}/device?code={userCode}";
    return Ok(new { deviceCode, userCode, verificationUri = uri, expiresIn = store.DeviceSeconds, interval = 1 });
}));

app.MapGet("/device", (string code) => Locked(() =>
{
    var flow = store.Flows.Values.FirstOrDefault(f => Is(f["userCode"], code) && Is(f["status"], "pending"));
    if (flow is null) return Results.NotFound("Kod yok ya da kullanilmis.");
    flow["status"] = "approved";
    return Results.Text($"{code} onaylandi ({Str(store.Data["approver"]?["userName"])}). Bu pencereyi kapatabilirsiniz.");
}));

open.MapPost("identity/device/token", (JsonObject body) => Locked(() =>
{
    if (!store.Flows.TryGetValue(Str(body["deviceCode"]) ?? "", out var flow)) return Fail(404, "device.code.unknown", "cihaz kodu yok");
    if (DateTimeOffset.Parse(Str(flow["expiresAt"])!) <= DateTimeOffset.UtcNow || Is(flow["status"], "delivered"))
        return Ok(new { status = "expired", machineId = "", items = Array.Empty<object>() });
    if (!Is(flow["status"], "approved")) return Ok(new { status = Str(flow["status"]), machineId = "", items = Array.Empty<object>() });
    flow["status"] = "delivered";
    var request = flow["request"]!;
    var machineId = Str(request["machine"]?["machineId"]) is { Length: > 0 } m ? m : Guid.NewGuid().ToString("N");
    using var rsa = RSA.Create();
    rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Str(request["publicKey"])!), out _);
    var delivered = new List<object>();
    var excluded = new List<object>();
    var items = (request["items"] as JsonArray ?? []).ToList();
    for (var index = 0; index < items.Count; index++)
    {
        var item = items[index]!;
        var profile = store.List("patProfiles").FirstOrDefault(p => Is(p!["slug"], Str(item["profileSlug"])) && Is(p!["status"], "active"));
        var projects = (item["projects"] as JsonArray)?.Select(Str).OfType<string>().ToList()
            ?? store.List("projects").Select(p => Str(p!["slug"])!).ToList();
        if (profile is null)
        {
            excluded.Add(new { index, kind = Str(item["kind"]), profileSlug = Str(item["profileSlug"]), keyId = Str(item["keyId"]), projects });
            continue;
        }
        // "{project}" tasiyan kapsam her proje icin acilir.
        // Secilen kapsamlar profilin kapsamlarina eklenir.
        var scopes = (item["selectedScopes"] as JsonArray ?? []).Concat(profile["scopes"] as JsonArray ?? []).Select(Str).OfType<string>().Distinct()
            .SelectMany(s => s.Contains("{project}") ? projects.Select(p => s.Replace("{project}", p)) : [s]).ToList();
        if (Str(item["actorRole"]) is { Length: > 0 } role) scopes.Add("actor:" + role);
        var pat = store.Mint(Str(item["keyId"]), scopes, (int?)item["lifetimeSeconds"] ?? store.PatSeconds, store.Data["approver"], machineId);
        delivered.Add(new
        {
            index, keyId = Str(pat["keyId"]), expiresAt = Str(pat["expiresAt"]), scopes = pat["scopes"],
            encryptedToken = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(Str(pat["token"])!), RSAEncryptionPadding.OaepSHA256)),
        });
    }
    return Ok(new { status = "approved", machineId, items = delivered, excludedItems = excluded });
}));

app.MapMcp("/mcp/agent-ops");
app.Run();
