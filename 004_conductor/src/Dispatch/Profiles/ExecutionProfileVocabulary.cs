using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
/// The execution-profile vocabulary owned by conductor. Every member here is
/// recorded durable state (a profile is pinned on a <c>turns</c> row and matched
/// by the policy table), so the vocabulary is a pinned contract: an unknown
/// member is a hard rejection, never a silently-admitted new spelling.
/// </summary>
public static class ExecutionProfileVocabulary
{
    public const string ClaudeCode = "claude-code";
    public const string Cursor = "cursor";
    public const string Local = "local";
    public const string SurfaceNone = "none";
    public const string SurfaceMcp = "mcp";
    public const string SurfaceSandbox = "sandbox";

    /// <summary>Catalog members a caller may name. <c>local</c> is only launchable under local mode.</summary>
    public static readonly IReadOnlyList<string> Catalogs =
    [
        ClaudeCode,
        Cursor,
        Local,
    ];

    /// <summary>
    /// The turn-runner each catalog drives. <c>local</c> shares the
    /// <c>claude</c> runtime, gated at dispatch by local mode.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TurnRunners =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [ClaudeCode] = "claude",
            [Local] = "claude",
        };

    /// <summary>Effort levels accepted per catalog. conductor validates the word, not the model's support.</summary>
    public static readonly IReadOnlyList<string> Efforts =
    [
        "low",
        "medium",
        "high",
        "xhigh",
        "max",
    ];

    /// <summary>
    /// Turn-time capability surfaces, canonical and in the only order a wire
    /// may carry them. <c>none</c> is bespoke (it resolves to the absence of
    /// surfaces) and is never a member of a surface set.
    /// </summary>
    public static readonly IReadOnlyList<string> Surfaces =
    [
        SurfaceNone,
        SurfaceMcp,
        SurfaceSandbox,
    ];

    /// <summary>
    /// Capability surfaces: additive switches conductor can always enforce from
    /// config, with no fork-only plumbing. A turn's set is the union of its
    /// resolved default, still-held leases, and the phase-override pin.
    /// <para>
    /// <c>agent-runtime</c>, formerly <c>preflight</c>, has no member here:
    /// any spelling of it is a retired surface and stays rejected, so an old
    /// caller finds only a named error. Preflight is a worker stage,
    /// unconditional in a sandbox turn.
    /// </para>
    /// </summary>
    public static readonly IReadOnlyList<string> SurfaceMembers =
    [
        SurfaceMcp,
        SurfaceSandbox,
    ];

    /// <summary>
    /// Retired surface names mapped to the surface that replaced them. A
    /// caller naming one gets a rejection that names its replacement instead
    /// of the generic "unknown surface" echo.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RetiredSurfaces =
        new Dictionary<string, string>
        {
            ["agent-runtime"] = SurfaceSandbox,
        };

    /// <summary>Seed default when neither the policy table nor an operator has said otherwise.</summary>
    public static readonly IReadOnlyList<string> DefaultSurfaces = [SurfaceMcp];

    /// <summary>
    /// The runner a turn under <paramref name="catalog"/> drives, or null for a
    /// catalog with no runner (or <c>local</c> while local mode is off).
    /// </summary>
    public static string? TurnRunnerOf(string catalog, bool localCatalogEnabled)
    {
        if (string.Equals(catalog, Local, StringComparison.Ordinal) && !localCatalogEnabled)
        {
            return null;
        }

        return TurnRunners.GetValueOrDefault(catalog);
    }

    /// <summary>Catalog members a caller may launch right now.</summary>
    public static IReadOnlyList<string> TurnLaunchableFor(bool localCatalogEnabled) =>
        Catalogs.Where(c => TurnRunnerOf(c, localCatalogEnabled) is not null).ToList();

    /// <summary>
    /// The durable wire form of a surface set. Empty serializes as
    /// <c>none</c> (an omitted wire field means a different, defaulted thing,
    /// so the empty set is spelled out); a non-empty set serializes in
    /// canonical order: catalog order first, any unknown member after.
    /// </summary>
    public static string SurfaceWire(IEnumerable<string> members)
    {
        IReadOnlyList<string> ordered = OrderSurfaces(members);
        return ordered?.Count > 0 ? string.Join(",", ordered) : SurfaceNone;
    }

    /// <summary>
    /// Members in canonical order: catalog order first, any unknown member
    /// after. Deterministic, so every consumer derives the same surface set
    /// from the same members.
    /// </summary>
    public static IReadOnlyList<string> OrderSurfaces(IEnumerable<string> members)
    {
        List<string> all = members.Distinct(StringComparer.Ordinal).ToList();
        List<string> ordered = [];
        ordered.AddRange(SurfaceMembers.Where(all.Contains));
        ordered.AddRange(all.Where(m => !SurfaceMembers.Contains(m)));
        return ordered;
    }

    /// <summary>
    /// Validates and folds a surface list into set semantics: dedupe, ignore
    /// order, canonical order. An unknown member is a rejection that echoes
    /// the vocabulary. <c>none</c> is not a member of a set, and neither is a
    /// retired name.
    /// </summary>
    public static IReadOnlyList<string> SurfaceSet(string where, IEnumerable<string> members)
    {
        HashSet<string> found = new(StringComparer.Ordinal);
        foreach (string member in members)
        {
            string canonical = (member ?? string.Empty).Trim().ToLowerInvariant();
            if (!SurfaceMembers.Contains(canonical, StringComparer.Ordinal))
            {
                throw UnknownSurface(where, member ?? "", MemberValidText);
            }

            found.Add(canonical);
        }

        return SurfaceMembers.Where(found.Contains).ToList();
    }

    /// <summary>
    /// The one-line valid-values echo a surface rejection carries: live
    /// members plus <c>none</c>, which is spelled here as a written choice
    /// even though it is not a set member.
    /// </summary>
    private static string MemberValidText => Messages.ConductorMessages.Text(
        "surface.valid#members",
        ("members", string.Join(" | ", SurfaceMembers)),
        (SurfaceNone, SurfaceNone));

    /// <summary>Canonical catalog member, or null when not known (callers reject with context).</summary>
    public static string? CanonicalSurface(string? surface) =>
        Surfaces.FirstOrDefault(s => string.Equals(s, surface?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Parses a stored or requested wire surface value (exact <c>none</c>, a
    /// comma set, or a rejected retired/unknown single name) into the canonical
    /// member list. Caller folding (empty request means this same set) can
    /// therefore never invent a surface, and a retired stored pin can never
    /// flow through as if it named a live surface.
    /// </summary>
    public static IReadOnlyList<string> ParseSurfaceWire(string where, string wire)
    {
        string trimmed = wire.Trim();
        if (string.Equals(trimmed, SurfaceNone, StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        return SurfaceSet(where, trimmed.Split(',', StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// A stored or requested wire value normalized to its canonical spelling
    /// (<c>none</c>, or members in canonical order). Used only on values
    /// conductor already accepted, so a parse failure here is a programming error.
    /// </summary>
    public static string CanonicalSurfaceWire(string where, string wire)
    {
        return SurfaceWire(ParseSurfaceWire(where, wire));
    }

    /// <summary>True when two surface wires name the same set (order/case blind).</summary>
    public static bool SameSurfaceSet(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        try
        {
            return ParseSurfaceWire("yuzey karsilastirmasi", left)
                .SequenceEqual(
                    ParseSurfaceWire("yuzey karsilastirmasi", right),
                    StringComparer.Ordinal);
        }
        catch (ConductorException)
        {
            return false;
        }
    }

    public static ConductorException UnknownSurface(string where, string surface, string? validText = null)
    {
        // A recognized name is one that exists once compared the way the caller
        // can spell it: case-blind and separator-blind, so `AgentRuntime` reads
        // as a retired attempt at a member rather than an unrelated mystery.
        static string Fold(string value) => value.Trim().Replace("-", "").Replace("_", "").ToLowerInvariant();

        string? replacement = RetiredSurfaces
            .FirstOrDefault(r => Fold(r.Key) == Fold(surface))
            .Value;

        string valid = validText
            ?? Messages.ConductorMessages.Text("surface.valid#set", ("surfaces", string.Join(" | ", Surfaces)));

        if (replacement is not null)
        {
            return ConductorException.Rejected(
                "surface.retired",
                Messages.ConductorMessages.Text("surface.retired", ("where", where), ("surface", surface), ("replacement", replacement), ("valid", valid)));
        }

        return ConductorException.Rejected(
            "surface.unknown",
            Messages.ConductorMessages.Text("surface.unknown", ("where", where), ("surface", surface), ("valid", valid)));
    }
}
