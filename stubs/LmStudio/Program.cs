// LM Studio sunucusunun yerine gecer (stand-in): model listesi (/api/v1, /api/v0, /v1), yukle/bosalt (bellekte),
// /api/v0/chat/completions ve /v1/messages (stream:true ise SSE). Modeller appsettings.json "LmStudio:Models"
// bolumunden; yanit, son kullanici metnine dayali kisa duz metindir, max_tokens'a gore kesilir.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var cfg = app.Configuration.GetSection("LmStudio");
var specs = cfg.GetSection("Models").Get<List<ModelSpec>>() ?? [];
var tps = cfg.GetValue("TokensPerSecond", 200.0);
var defaultContext = cfg.GetValue("DefaultContextLength", 4096L);
var runtime = new JsonObject { ["name"] = cfg["Runtime:name"] ?? "llama.cpp-stub", ["version"] = cfg["Runtime:version"] ?? "1.0.0" };
var loaded = new List<Instance>();

ModelSpec? Find(string? key) => specs.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));
List<Instance> Of(ModelSpec s) { lock (loaded) return loaded.Where(i => i.Key == s.Key).ToList(); }
IResult Error(int status, string message) => Results.Json(new { error = new { type = "invalid_request_error", message } }, statusCode: status);

// Yukleme: ayni model ikinci kez yuklenirse "key:2" kimligi alir (LM Studio gibi).
Instance Load(ModelSpec s, long? ctx, bool? flash)
{
    lock (loaded)
    {
        var n = loaded.Count(i => i.Key == s.Key);
        var inst = new Instance(n == 0 ? s.Key : $"{s.Key}:{n + 1}", s.Key, ctx ?? Math.Min(defaultContext, s.MaxContextLength), flash ?? true);
        loaded.Add(inst);
        return inst;
    }
}

// Istek modeli yuklu degilse JIT yuklenir (LM Studio varsayilani); katalogda yoksa null.
Instance? Serve(string? key) => Find(key) is { } s ? Of(s).FirstOrDefault() ?? Load(s, null, null) : null;

JsonObject Config(Instance i) => new() { ["context_length"] = i.ContextLength, ["flash_attention"] = i.FlashAttention };

// Istem: son kullanici iletisinin metni; girdi tokeni: sistem metni + tum iletiler.
string Prompt(JsonObject body) => Text((body["messages"] as JsonArray ?? []).LastOrDefault(m => (string?)m?["role"] == "user")?["content"]);
int InputTokens(JsonObject body) => Tokens(Text(body["system"]) + string.Concat((body["messages"] as JsonArray ?? []).Select(m => Text(m?["content"]))));

app.MapGet("/api/v1/models", () => Results.Json(new
{
    models = specs.Select(s => new JsonObject
    {
        ["type"] = "llm", ["key"] = s.Key, ["display_name"] = s.Key, ["architecture"] = s.Arch,
        ["quantization"] = new JsonObject { ["name"] = s.Quantization }, ["max_context_length"] = s.MaxContextLength,
        ["capabilities"] = Capabilities(s),
        ["loaded_instances"] = new JsonArray(Of(s).Select(i => (JsonNode)new JsonObject { ["id"] = i.Id, ["config"] = Config(i) }).ToArray()),
    }),
}));

app.MapPost("/api/v1/models/load", (JsonObject body) =>
{
    var s = Find((string?)body["model"]);
    if (s is null) return Error(404, $"Model '{body["model"]}' not found");
    var ctx = (long?)body["context_length"];
    if (ctx is < 1 || ctx > s.MaxContextLength) return Error(400, $"context_length {ctx} exceeds model maximum {s.MaxContextLength}");
    // load_time_seconds times only an in-memory list insert, so it stays near zero, unlike LM
    // Studio, which reads the model weights into memory before it reports the instance as loaded.
    var sw = Stopwatch.StartNew();
    var inst = Load(s, ctx, (bool?)body["flash_attention"]);
    var reply = new JsonObject { ["type"] = "llm", ["instance_id"] = inst.Id, ["status"] = "loaded", ["load_time_seconds"] = sw.Elapsed.TotalSeconds };
    if ((bool?)body["echo_load_config"] == true) reply["load_config"] = Config(inst);
    return Results.Json(reply);
});

app.MapPost("/api/v1/models/unload", (JsonObject body) =>
{
    var id = (string?)body["instance_id"];
    lock (loaded)
        if (loaded.RemoveAll(i => i.Id == id) == 0) return Error(404, $"No loaded instance '{id}'");
    return Results.Json(new { instance_id = id });
});

app.MapGet("/api/v0/models", () => Results.Json(new
{
    @object = "list",
    data = specs.Select(s =>
    {
        var inst = Of(s).FirstOrDefault();
        return new JsonObject
        {
            ["id"] = s.Key, ["object"] = "model", ["type"] = "llm", ["arch"] = s.Arch, ["compatibility_type"] = "gguf",
            ["quantization"] = s.Quantization, ["state"] = inst is null ? "not-loaded" : "loaded",
            ["max_context_length"] = s.MaxContextLength, ["loaded_context_length"] = inst?.ContextLength,
            ["capabilities"] = new JsonArray(s.Capabilities.Select(c => (JsonNode)c).ToArray()),
        };
    }),
}));

app.MapGet("/v1/models", () => Results.Json(new
{
    @object = "list",
    data = specs.Select(s => new { id = s.Key, @object = "model", owned_by = "organization_owner" }),
}));

app.MapPost("/api/v0/chat/completions", async (JsonObject body, CancellationToken ct) =>
{
    var inst = Serve((string?)body["model"]);
    if (inst is null) return Error(404, $"Model '{body["model"]}' not found");
    var g = await GenerateAsync(inst, Prompt(body), (int?)body["max_tokens"] ?? -1, ct);
    var input = InputTokens(body);
    // In stats, time_to_first_token is a fixed 0.0 here, whereas LM Studio measures it;
    // generation_time and tokens_per_second come only from the per-word delays in GenerateAsync.
    return Results.Json(new JsonObject
    {
        ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12], ["object"] = "chat.completion",
        ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = inst.Key,
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = g.Text },
            ["finish_reason"] = g.Truncated ? "length" : "stop",
        }),
        ["usage"] = new JsonObject { ["prompt_tokens"] = input, ["completion_tokens"] = g.Tokens, ["total_tokens"] = input + g.Tokens },
        ["stats"] = new JsonObject
        {
            ["tokens_per_second"] = g.Seconds > 0 ? g.Tokens / g.Seconds : 0, ["time_to_first_token"] = 0.0,
            ["generation_time"] = g.Seconds, ["stop_reason"] = g.Truncated ? "maxPredictedTokensReached" : "eosFound",
        },
        ["model_info"] = new JsonObject { ["arch"] = Find(inst.Key)!.Arch, ["quant"] = Find(inst.Key)!.Quantization, ["format"] = "gguf", ["context_length"] = inst.ContextLength },
        ["runtime"] = runtime.DeepClone(),
    });
});

app.MapPost("/v1/messages/count_tokens", (JsonObject body) =>
    Results.Json(new { input_tokens = InputTokens(body) }));

app.MapPost("/v1/messages", async (JsonObject body, HttpContext http, CancellationToken ct) =>
{
    var inst = Serve((string?)body["model"]);
    if (inst is null) return Error(404, $"Model '{body["model"]}' not found");
    ServerLog($"[INFO] [{inst.Key}] Running chat completion (/v1/messages)");
    if ((string?)body["output_config"]?["effort"] is { } effort)
    {
        // Modelin desteklemedigi akil yurutme ayari: destek listesi yoksa atlanir, varsa 'medium'a (ya da ilkine) duser.
        var allowed = Find(inst.Key)!.Reasoning ?? [];
        // The effort value is only logged: GenerateAsync never receives it, so the reply is the
        // same for every setting, while LM Studio applies the chosen setting to the model's
        // reasoning.
        if (allowed.Length == 0) ServerLog($"[WARN] [{inst.Key}] Reasoning setting '{effort}' is not supported by this model. Skipping");
        else if (!allowed.Contains(effort))
            ServerLog($"[WARN] [{inst.Key}] Reasoning setting '{effort}' is not supported. Supported settings: {string.Join(", ", allowed.Select(a => $"'{a}'"))}. " +
                $"Falling back to reasoning setting '{(allowed.Contains("medium") ? "medium" : allowed[0])}'");
    }
    var prompt = Prompt(body);
    var input = InputTokens(body);
    var id = "msg_" + Guid.NewGuid().ToString("N")[..24];
    if ((bool?)body["stream"] != true)
    {
        var g = await GenerateAsync(inst, prompt, (int?)body["max_tokens"] ?? -1, ct);
        return Results.Json(new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = inst.Key,
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = g.Text }),
            ["stop_reason"] = g.Truncated ? "max_tokens" : "end_turn", ["stop_sequence"] = null,
            ["usage"] = new JsonObject { ["input_tokens"] = input, ["output_tokens"] = g.Tokens },
        });
    }

    // SSE: message_start .. message_stop; her kelime bir content_block_delta.
    http.Response.ContentType = "text/event-stream";
    async Task Send(string type, JsonObject data)
    {
        data["type"] = type;
        await http.Response.WriteAsync($"event: {type}\ndata: {data.ToJsonString()}\n\n", ct);
        await http.Response.Body.FlushAsync(ct);
    }
    await Send("message_start", new()
    {
        ["message"] = new JsonObject
        {
            ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = inst.Key, ["content"] = new JsonArray(),
            ["stop_reason"] = null, ["stop_sequence"] = null, ["usage"] = new JsonObject { ["input_tokens"] = input, ["output_tokens"] = 0 },
        },
    });
    await Send("content_block_start", new() { ["index"] = 0, ["content_block"] = new JsonObject { ["type"] = "text", ["text"] = "" } });
    var r = await GenerateAsync(inst, prompt, (int?)body["max_tokens"] ?? -1, ct,
        word => Send("content_block_delta", new() { ["index"] = 0, ["delta"] = new JsonObject { ["type"] = "text_delta", ["text"] = word } }));
    await Send("content_block_stop", new() { ["index"] = 0 });
    await Send("message_delta", new()
    {
        ["delta"] = new JsonObject { ["stop_reason"] = r.Truncated ? "max_tokens" : "end_turn", ["stop_sequence"] = null },
        ["usage"] = new JsonObject { ["input_tokens"] = input, ["output_tokens"] = r.Tokens },
    });
    await Send("message_stop", new());
    return Results.Empty;
});

// LM Studio gibi sunucu gunlugu: ~/.lmstudio/server-logs/YYYY-MM/YYYY-MM-DD.1.log (ya da LmStudio:ServerLogRoot).
void ServerLog(string line)
{
    var now = DateTime.Now;
    var dir = Path.Combine(cfg["ServerLogRoot"] ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lmstudio", "server-logs"), now.ToString("yyyy-MM"));
    Directory.CreateDirectory(dir);
    lock (specs) File.AppendAllText(Path.Combine(dir, now.ToString("yyyy-MM-dd") + ".1.log"), $"[{now:yyyy-MM-dd HH:mm:ss}]{line}\n");
}

app.Run();

// Yanit: son kullanici metninin (istemci hatirlatmalari atilmis) ilk kelimeleri; bir kelime bir token.
// Sure TokensPerSecond hizina gore gercekten beklenir.
async Task<Generation> GenerateAsync(Instance inst, string prompt, int maxTokens, CancellationToken ct, Func<string, Task>? onWord = null)
{
    prompt = System.Text.RegularExpressions.Regex.Replace(prompt, "<system-reminder>.*?</system-reminder>", "", System.Text.RegularExpressions.RegexOptions.Singleline);
    var said = string.Join(' ', prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(12));
    // No model runs here, unlike LM Studio, which returns text generated by the loaded model; the
    // reply is the instance key plus up to twelve prompt words, so "Hello there" with max_tokens 2
    // gives "[key] Hello" and is marked truncated.
    var words = $"[{inst.Key}] {(said.Length == 0 ? "(bos istem)" : said)}".Split(' ');
    var truncated = maxTokens >= 0 && words.Length > maxTokens;
    if (truncated) words = words[..maxTokens];
    var sw = Stopwatch.StartNew();
    for (var i = 0; i < words.Length; i++)
    {
        await Task.Delay(TimeSpan.FromSeconds(1 / tps), ct);
        if (onWord is not null) await onWord(i == 0 ? words[i] : " " + words[i]);
    }
    return new Generation(string.Join(' ', words), words.Length, truncated, sw.Elapsed.TotalSeconds);
}

static JsonObject Capabilities(ModelSpec s)
{
    var caps = new JsonObject();
    foreach (var c in s.Capabilities) caps[c] = true;
    if (s.Reasoning is { Length: > 0 } r) caps["reasoning"] = new JsonObject { ["allowed_options"] = new JsonArray(r.Select(o => (JsonNode)o).ToArray()) };
    return caps;
}

// Icerik duz metin ya da blok dizisi (text, tool_result icerigi) olabilir.
static string Text(JsonNode? content) => content switch
{
    JsonValue v when v.GetValueKind() == JsonValueKind.String => (string)v!,
    JsonArray a => string.Join("\n", a.Select(b => b?["text"] is { } t ? (string?)t : Text(b?["content"]))),
    _ => "",
};

// Yaklasik token sayisi: dort karakter bir token.
static int Tokens(string text) => (text.Length + 3) / 4;

sealed class ModelSpec
{
    public string Key { get; set; } = "";
    public string Arch { get; set; } = "llama";
    public string Quantization { get; set; } = "Q4_K_M";
    public long MaxContextLength { get; set; } = 8192;
    public string[] Capabilities { get; set; } = [];
    public string[]? Reasoning { get; set; }
}

sealed record Instance(string Id, string Key, long ContextLength, bool FlashAttention);

sealed record Generation(string Text, int Tokens, bool Truncated, double Seconds);
