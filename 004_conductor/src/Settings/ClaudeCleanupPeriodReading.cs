using System.Text.Json;

namespace PriroTec.Conductor.Settings;

/// <summary><c>cleanupPeriodDays</c> okuması: ayarlı, ayarsız (varsayılan 30 gün) ya da geçersiz.</summary>
public sealed record ClaudeCleanupPeriodReading(string Path, string Status, int? Days, string? Raw)
{
    public const string Set = "set";
    public const string Unset = "unset";
    public const string Invalid = "invalid";

    public int DefaultDays => 30;

    public int? EffectiveDays => Status switch
    {
        Set => Days,
        Unset => DefaultDays,
        _ => null,
    };
}

/// <summary>PUT isteğinin gövdesi; <c>Days</c> ham JSON olarak alınır.</summary>
public sealed record ClaudeCleanupPeriodBody(JsonElement? Days);
