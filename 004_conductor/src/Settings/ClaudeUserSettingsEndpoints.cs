/*
 * Serves get and put requests for the cleanup period through a ClaudeUserSettingsFile, and View
 * turns each returned reading into one anonymous object.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// <c>~/.claude/settings.json</c> içindeki <c>cleanupPeriodDays</c> ayarının uç noktaları.
/// </summary>
public static class ClaudeUserSettingsEndpoints
{
    public static IResult GetCleanupPeriod(ClaudeUserSettingsFile file) =>
        Results.Ok(View(file.ReadCleanupPeriod()));

    /// <summary>Gün değeri JSON tamsayısı değilse geçersiz sayılır.</summary>
    public static IResult PutCleanupPeriod(ClaudeCleanupPeriodBody body, ClaudeUserSettingsFile file)
    {
        // Strings, fractions such as 7.5, and numbers outside Int64 range fail this check, so only
        // whole values reach the file.
        if (body.Days is not { ValueKind: JsonValueKind.Number } number
            || !number.TryGetInt64(out var days))
        {
            // A missing Days value is reported as the text null.
            throw ClaudeUserSettingsFile.InvalidDays(body.Days?.GetRawText() ?? "null");
        }
        return Results.Ok(View(file.WriteCleanupPeriod(days)));
    }

    /// <summary>
    /// The defaulted field carries DefaultDays, and version is always 1.
    /// </summary>
    private static object View(ClaudeCleanupPeriodReading r) => new
    {
        path = r.Path,
        status = r.Status,
        days = r.Days,
        raw = r.Raw,
        defaulted = r.DefaultDays,
        effectiveDays = r.EffectiveDays,
        version = 1,
    };
}
