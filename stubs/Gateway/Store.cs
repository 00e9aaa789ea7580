// Gateway yerine gecen programin (stand-in) durumu: JSON veri dosyasi + gonderilenler (bellekte).
// PAT'lar yalniz veri dosyasindakiler ve bu surecte basilanlardir; kimlik denetimi duz bir giris yerine gecer.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GatewayStub;

public sealed class Store
{
    public readonly object Gate = new();
    public readonly JsonObject Data;
    public readonly int DeviceSeconds, PatSeconds;
    // Basilan PAT'lar, cihaz akislari ve gonderilen ozetler/maliyetler.
    public readonly List<JsonObject> Minted = [];
    public readonly Dictionary<string, JsonObject> Flows = [];
    public readonly Dictionary<string, Dictionary<string, JsonNode>> Posted = [];

    public Store(IConfiguration config, IHostEnvironment env)
    {
        var file = Path.Combine(env.ContentRootPath, config["Gateway:DataFile"] ?? "gateway.json");
        Data = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        DeviceSeconds = config.GetValue("Gateway:DeviceCodeSeconds", 600);
        PatSeconds = config.GetValue("Gateway:DefaultPatLifetimeSeconds", 2592000);
    }

    public JsonArray List(string name) => Data[name] as JsonArray ?? (JsonArray)(Data[name] = new JsonArray());

    /// <summary>Gecerli PAT kaydi ya da null: bilinmeyen, iptal edilmis ya da suresi dolmus token gecmez.</summary>
    public JsonObject? Pat(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var pat = List("pats").OfType<JsonObject>().Concat(Minted).FirstOrDefault(p => Str(p["token"]) == token);
        return pat is null || Truthy(pat["revoked"]) || DateTimeOffset.TryParse(Str(pat["expiresAt"]), out var exp) && exp <= DateTimeOffset.UtcNow
            ? null : pat;
    }

    public JsonObject? Caller(HttpContext http)
    {
        var auth = http.Request.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Pat(auth[7..].Trim()) : null;
    }

    public static IEnumerable<string> Scopes(JsonNode? pat) => (pat?["scopes"] as JsonArray ?? []).Select(Str).OfType<string>();

    /// <summary>Kapsam "proje:servis:eylem"; proje "*" ise hepsini kapsar.</summary>
    public static bool Covers(JsonNode? pat, string project) =>
        Scopes(pat).Any(s => s.Split(':') is { Length: 3 } p && (p[0] == "*" || string.Equals(p[0], project, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Yeni PAT basar ve kaydeder.</summary>
    public JsonObject Mint(string? keyId, IEnumerable<string> scopes, int seconds, JsonNode? owner, string? machineId, string? name = null)
    {
        var pat = new JsonObject
        {
            ["token"] = "ts_pat_v1_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20)),
            ["keyId"] = string.IsNullOrWhiteSpace(keyId) ? "k-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)) : keyId,
            ["userId"] = owner?["userId"]?.DeepClone(), ["userName"] = Str(owner?["userName"]), ["audience"] = "conductor",
            ["machineId"] = machineId, ["name"] = name,
            ["scopes"] = new JsonArray(scopes.Distinct().Select(s => (JsonNode)s).ToArray()),
            ["expiresAt"] = DateTimeOffset.UtcNow.AddSeconds(seconds).ToString("O"),
        };
        // Ayni keyId yeniden basilirsa eskisi gecersiz olur.
        foreach (var old in Minted.Concat(List("pats").OfType<JsonObject>()).Where(p => Str(p["keyId"]) == Str(pat["keyId"]))) old["revoked"] = true;
        Minted.Add(pat);
        return pat;
    }

    /// <summary>Gorev: sayi ise satir numarasi (number, projeler arasi tekil), degilse taskRef (PRI-1 = PRI onekli projenin 1. gorevi);
    /// proje verilirse yalniz o projede aranir.</summary>
    public JsonObject? Task(string id, string? project = null) => List("tasks").OfType<JsonObject>().FirstOrDefault(t =>
        (project is null || Is(t["project"], project)) && (int.TryParse(id, out var n) ? (int?)t["number"] == n : Is(t["taskRef"], id)));

    /// <summary>Gorevin numarali fazi ya da null.</summary>
    public static JsonObject? Phase(JsonNode? task, int number) =>
        (task?["phases"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(p => (int?)p["number"] == number);

    public static string? Str(JsonNode? n) => n switch
    {
        null => null,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => n.ToJsonString(),
    };

    public static bool Truthy(JsonNode? n) => n is JsonValue v && (v.GetValueKind() == JsonValueKind.True
        || v.GetValueKind() == JsonValueKind.Number && v.GetValue<double>() > 0);

    public static bool Is(JsonNode? n, string? text) => string.Equals(Str(n), text, StringComparison.OrdinalIgnoreCase);

    /// <summary>Sayilar sayi olarak, digerleri metin olarak karsilastirilir.</summary>
    public static int Compare(JsonNode? a, JsonNode? b) =>
        a is JsonValue x && b is JsonValue y && x.GetValueKind() == JsonValueKind.Number && y.GetValueKind() == JsonValueKind.Number
            ? x.GetValue<double>().CompareTo(y.GetValue<double>())
            : string.Compare(Str(a), Str(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Verilen alanlar haric derin kopya.</summary>
    public static JsonObject Without(JsonObject o, params string[] fields)
    {
        var copy = new JsonObject();
        foreach (var (k, v) in o) if (!fields.Contains(k)) copy[k] = v?.DeepClone();
        return copy;
    }
}
