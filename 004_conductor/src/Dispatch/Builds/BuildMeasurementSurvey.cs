/*
 * Identifies a build measurement by a hash of its tree, platform, plan and optional variant, and
 * records whether a repeat of a prior job diverged.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using static PriroTec.Conductor.Messages.ConductorMessages;

/// <summary>
/// Only the tree is trimmed and lower-cased before hashing; platform and plan steps are hashed as
/// given and in order. A null Variant adds nothing, but an empty one adds a newline, so the two
/// give different keys.
/// </summary>
public sealed record BuildMeasurementIdentity(string Tree, IReadOnlyList<string> Plan, string Platform,
    string? Variant = null)
{
    /// <summary>sha256(ağaç ∥ platform ∥ plan).</summary>
    public string Key =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Tree.Trim().ToLowerInvariant()}\n{Platform}\n{string.Join("\n", Plan)}"
            + (Variant == null ? "" : "\n" + Variant))))
            .ToLowerInvariant();

    /// <summary>
    /// Equality and hashing use only Key, so trees that differ only in case or surrounding spaces
    /// compare equal. Key is rehashed on each access.
    /// </summary>
    public bool Equals(BuildMeasurementIdentity? other) => other is not null &&
        string.Equals(Key, other.Key, StringComparison.Ordinal);

    public override int GetHashCode() => Key.GetHashCode(StringComparison.Ordinal);

    /// <summary>
    /// Shows at most the first 12 characters of the tree, so a 7-character tree appears whole.
    /// </summary>
    public string Describe() => Text("build.note.identity",
        ("tree", Tree.Substring(0, Math.Min(12, Tree.Length))),
        ("steps", Plan.Count),
        ("platform", Platform));
}

public sealed record BuildRepeat(string PriorJobId, bool Diverged, IReadOnlyList<string> Differences);
