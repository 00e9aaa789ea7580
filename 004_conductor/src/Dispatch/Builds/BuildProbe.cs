/*
 * Pairs a patch with the lowercase hex SHA-256 of its UTF-8 bytes and an optional source job id,
 * and offers a view that carries the patch text only on request.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record BuildProbe(string Patch, string Sha256, string? SourceJobId = null)
{
    public const int MaxPatchBytes = 1 << 20;

    /// <summary>
    /// A blank or whitespace-only job id becomes null; any other is trimmed.
    /// </summary>
    public static BuildProbe Of(string patch, string? sourceJobId = null) => new(patch, Hash(patch), string.IsNullOrWhiteSpace(sourceJobId) ? null : sourceJobId.Trim());

    [JsonIgnore] public string Variant => "prob:" + Sha256;
    /// <summary>
    /// Trailing newlines are trimmed first, so "a\nb\n" counts 2; an empty patch counts 0.
    /// </summary>
    [JsonIgnore] public int Lines => Patch.Length == 0 ? 0 : Patch.TrimEnd('\n').Split('\n').Length;

    public static string Hash(string patch) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(patch))).ToLowerInvariant();
}

public sealed record BuildProbeView(string Sha256, int Lines, string? SourceJobId = null, string? Patch = null)
{
    public static BuildProbeView From(BuildProbe probe, bool all) => new(probe.Sha256, probe.Lines, probe.SourceJobId, all ? probe.Patch : null);
}
