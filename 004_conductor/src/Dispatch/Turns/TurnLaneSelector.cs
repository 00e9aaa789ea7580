using System.Linq;

using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The one place a relay turn picks the Lane it runs on: given the
/// Conductor's measured view of the project — its seats and its areas —
/// decide which seat is to work, or which seat to open when none can.
/// </summary>
public static class TurnLaneSelector
{
    public const string NoCandidateCode = "turn.lane.no.candidate";

    /// <summary>One seat the Conductor ruled out, the reason as text.</summary>
    private sealed record SeatExclusion(string Lane, SeatExclusionReason Reason, string Text)
    {
        public string Describe => Lane + " (" + Text + ")";
    }

    private enum SeatExclusionReason
    {
        Disabled,
        Role,
        Kind,
        Producer,
        AreaUnset,
        ScopeRequired,
        Unmeasured,
        Area,
    }

    private static List<string> Descriptions(IEnumerable<SeatExclusion> excluded)
        => excluded.Select(e => e.Describe).ToList();

    /// <summary>The shared <c>turn.lane.selection#part.excluded</c> segment, or <see cref="string.Empty"/> when no seat was ruled out.</summary>
    private static string ExcludedPart(IEnumerable<string> descriptions)
    {
        var lanes = string.Join(", ", descriptions);
        return lanes.Length == 0 ? "" : ConductorMessages.Text(
            "turn.lane.selection#part.excluded", ("lanes", lanes));
    }

    /// <summary>The <see cref="TurnLaneSelection.Brief"/> exclusion segment: reasons without a counted name
    /// and producing lanes are named in full, all others are counted once with their de-duplicated reason list.</summary>
    private static string BriefExcluded(TurnLaneSelectionInput input, IReadOnlyList<SeatExclusion> excluded)
    {
        var descriptions = new List<string>();
        var counted = new List<SeatExclusionReason>();
        foreach (var e in excluded)
        {
            if (CountedName(e.Reason, 0) is null)
                descriptions.Add(e.Describe);
            else if (IsProducer(input, e.Lane))
                descriptions.Add((e with { Text = ProducerText() }).Describe);
            else
                counted.Add(e.Reason);
        }
        var part = ExcludedPart(descriptions);
        if (counted.Count == 0)
            return part;
        var reasons = counted.GroupBy(r => r).OrderBy(g => g.Key)
            .Select(g => CountedName(g.Key, g.Count())!);
        return part + ConductorMessages.Text("turn.lane.selection#part.counted",
            ("count", counted.Count), ("reasons", string.Join(", ", reasons)));
    }

    /// <summary>The counted-reason localized name, or null for reasons that keep their full text.</summary>
    private static string? CountedName(SeatExclusionReason reason, int count) => reason switch
    {
        SeatExclusionReason.Role => ConductorMessages.Text("turn.lane.selection#counted.role", ("count", count)),
        SeatExclusionReason.Area => ConductorMessages.Text("turn.lane.selection#counted.area", ("count", count)),
        SeatExclusionReason.Kind => ConductorMessages.Text("turn.lane.selection#counted.kind", ("count", count)),
        SeatExclusionReason.ScopeRequired => ConductorMessages.Text("turn.lane.selection#counted.scope", ("count", count)),
        _ => null,
    };

    /// <summary>
    /// Pick the working Lane, total over its inputs. Candidates are every seat
    /// that could take the turn — effective role, kind and area fit all
    /// checked; the seat may already be busy with a turn — and the most
    /// specific covering wins (a disabled seat cannot be picked); when several
    /// tie on fit, the seat not currently busy wins, then the longest idle,
    /// then the lane name. Throws <see cref="NoCandidateCode"/> when no seat
    /// takes the turn.
    /// </summary>
    public static (string Lane, TurnLaneSelection Selection) Select(TurnLaneSelectionInput input)
    {
        var (candidates, excluded) = Partition(input);
        if (candidates.Count == 0)
            throw NoCandidate(input, Descriptions(excluded));

        var best = candidates.Min(c => c.Covering.Specificity);
        var tied = candidates.Where(c => c.Covering.Specificity == best).ToList();
        var chosen = tied
            .OrderBy(c => c.Busy)
            .ThenBy(c => c.LastUsedAt ?? DateTimeOffset.MinValue)
            .ThenBy(c => c.Seat.Lane, StringComparer.OrdinalIgnoreCase)
            .First();

        var brief = ConductorMessages.Text("turn.lane.selection#chosen",
            ("lane", chosen.Seat.Lane), ("role", input.Role), ("area", input.Area),
            ("real", RealNote(input)), ("covering", chosen.Covering),
            ("tier", Tier(chosen.Covering)), ("state", State(chosen)))
            + (tied.Count > 1
                ? ConductorMessages.Text("turn.lane.selection#part.tie",
                    ("count", tied.Count), ("candidates", string.Join(", ", tied.Select(Describe))))
                : "")
            + (candidates.Count > tied.Count
                ? ConductorMessages.Text("turn.lane.selection#part.broader",
                    ("candidates", string.Join(", ", candidates.Except(tied)
                        .Select(c => $"{c.Seat.Lane} ('{c.Covering}')"))))
                : "");
        return (chosen.Seat.Lane, new TurnLaneSelection("selected", brief + ExcludedPart(excluded.Select(e => e.Describe)))
        {
            Brief = brief + BriefExcluded(input, excluded),
        });
    }

    /// <summary>Why a seat may not take this turn, or null when it may. Pure rules over the input.</summary>
    private static SeatExclusion? Exclusion(TurnLaneSelectionInput input, TurnLaneCandidate c)
    {
        SeatExclusion Because(SeatExclusionReason reason, string text) => new(c.Seat.Lane, reason, text);
        if (c.Seat.IsDisabled)
            return Because(SeatExclusionReason.Disabled, ConductorMessages.Text("turn.lane.selection#exclusion.disabled"));
        if (!string.Equals(c.Seat.EffectiveRole, input.Role, StringComparison.OrdinalIgnoreCase))
            return Because(SeatExclusionReason.Role, ConductorMessages.Text("turn.lane.selection#exclusion.role", ("role", c.Seat.EffectiveRole)));
        if (KindMismatch(input, c.Seat) is { } mismatch)
            return Because(SeatExclusionReason.Kind, mismatch);
        if (IsProducer(input, c.Seat.Lane))
            return Because(SeatExclusionReason.Producer, ProducerText());
        return c.Fit.Kind switch
        {
            LaneAreaFitKind.Covered when c.Covering is null =>
                Because(SeatExclusionReason.Unmeasured, ConductorMessages.Text("turn.lane.selection#exclusion.covering.unread")),
            LaneAreaFitKind.Covered => null,
            LaneAreaFitKind.Unset =>
                Because(SeatExclusionReason.AreaUnset, ConductorMessages.Text("turn.lane.selection#exclusion.unset")),
            LaneAreaFitKind.ScopeRequired =>
                Because(SeatExclusionReason.ScopeRequired, ConductorMessages.Text("turn.lane.selection#exclusion.scope.required")),
            LaneAreaFitKind.Unmeasured =>
                Because(SeatExclusionReason.Unmeasured, ConductorMessages.Text("turn.lane.selection#exclusion.unmeasured", ("failure", c.Fit.Failure!))),
            _ => Because(SeatExclusionReason.Area, ConductorMessages.Text("turn.lane.selection#exclusion.mismatch",
                ("areas", c.Seat.Areas.Count == 0
                    ? ConductorMessages.Text("turn.lane.selection#exclusion.part.areas.empty")
                    : string.Join(", ", c.Seat.Areas)))),
        };
    }

    private static bool IsProducer(TurnLaneSelectionInput input, string lane)
        => input.ProducerLanes.Contains(lane, StringComparer.OrdinalIgnoreCase);

    private static string ProducerText() => ConductorMessages.Text("turn.lane.selection#exclusion.producer");

    /// <summary>The kind-fit refusal reason, or null when the seat kind matches the wanted kind exactly.</summary>
    private static string? KindMismatch(TurnLaneSelectionInput input, LaneSeat seat)
    {
        var wanted = input.SeatKind;
        return string.Equals(seat.Kind, wanted, StringComparison.OrdinalIgnoreCase) ? null
            : ConductorMessages.Text("turn.lane.selection#exclusion.kind",
                ("kind", seat.Kind), ("intent", input.Intent), ("wanted", wanted));
    }

    private static string Tier(LaneAreaSelector selector) =>
        selector.IsAll ? ConductorMessages.Text("turn.lane.selection#tier.all")
        : selector.IsProjectLevel ? ConductorMessages.Text("turn.lane.selection#tier.project")
        : selector.IsWholeApp ? ConductorMessages.Text("turn.lane.selection#tier.whole.app")
        : ConductorMessages.Text("turn.lane.selection#tier.area");

    private static string State(TurnLaneCandidate c) =>
        (c.Busy ? ConductorMessages.Text("turn.lane.selection#state.busy")
            : ConductorMessages.Text("turn.lane.selection#state.free"))
        + ", "
        + (c.LastUsedAt is { } at
            ? ConductorMessages.Text("turn.lane.selection#state.last.used",
                ("at", at.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)))
            : ConductorMessages.Text("turn.lane.selection#state.never.used"));

    private static string Describe(TurnLaneCandidate c) => $"{c.Seat.Lane}: {State(c)}";

    /// <summary>The real-area note, or empty when there is no distinct real area or the area has no scope.</summary>
    private static string RealNote(TurnLaneSelectionInput input) =>
        input.RealAreaKey is { } realKey
        && !string.Equals(realKey, input.Area.Key, StringComparison.OrdinalIgnoreCase)
        && input.Area.HasScope
            ? ConductorMessages.Text("turn.lane.selection#part.real",
                ("real", realKey), ("scope", input.Area.Scope.Trim()))
            : "";

    private static (List<TurnLaneCandidate> Candidates, List<SeatExclusion> Excluded) Partition(TurnLaneSelectionInput input)
    {
        var excluded = new List<SeatExclusion>();
        var candidates = new List<TurnLaneCandidate>();
        foreach (var c in input.Seats.OrderBy(s => s.Seat.Lane, StringComparer.OrdinalIgnoreCase))
        {
            if (Exclusion(input, c) is { } exclusion)
                excluded.Add(exclusion);
            else
                candidates.Add(c);
        }
        return (candidates, excluded);
    }

    /// <summary>
    /// The seat the Conductor opens when the turn should run on a lane that
    /// does not exist yet; null when an existing seat takes the turn (use
    /// Select). The seat is derived from the proposal for the project, area,
    /// role and kind. Throws <see cref="NoCandidateCode"/> with the exact
    /// refusal when no seat can be opened.
    /// </summary>
    public static LaneSeat? SeatToOpen(TurnLaneSelectionInput input)
    {
        var (candidates, excluded) = Partition(input);
        if (candidates.Count > 0)
            return null;

        var (seat, refusal) = Plan(input);
        return seat ?? throw NoCandidate(input, Descriptions(excluded), refusal?.Text);
    }

    /// <summary>What an explicit <c>lane open</c> must refuse — one refusal text, no fallbacks — or null when the open may proceed.</summary>
    public static string? OpenRefusal(TurnLaneSelectionInput input) => OpenRefusalText(input)?.Text;

    /// <summary>
    /// <see cref="OpenRefusal"/> in both its mirrored forms, produced by one decision so the HTTP
    /// message and the CLI content arrangement can never disagree about which lanes are named.
    /// </summary>
    public static CodedText? OpenRefusalText(TurnLaneSelectionInput input)
    {
        var (candidates, _) = Partition(input);
        return candidates.Count > 0 ? null : Plan(input).Refusal;
    }

    /// <summary>
    /// The Open decision, total over its inputs: a refusal when the real area
    /// could not be measured or the derived name is refused, a refusal naming
    /// the existing seat that already holds the derived name, otherwise a new
    /// seat for the proposal. Every refusal carries its exact text.
    /// </summary>
    private static (LaneSeat? Seat, CodedText? Refusal) Plan(TurnLaneSelectionInput input)
    {
        if (input.RealAreaFailure is { } failure)
            return (null, CodedText.Of(
                TurnLaneRefusalCodes.AreaUnmeasured,
                ConductorMessages.Text("turn.lane.selection#refusal.area.unmeasured", ("failure", failure)),
                ("failure", failure)));

        LaneSeatProposal proposal;
        try
        {
            proposal = Proposal(input);
        }
        catch (ConductorException ex) when (IsNameRefusal(ex))
        {
            return (null, CodedText.Of(
                TurnLaneRefusalCodes.Name,
                ConductorMessages.Text("turn.lane.selection#refusal.name",
                    ("code", ex.Code), ("error", ex.Message)),
                ("code", ex.Code), ("error", ex.Message)));
        }

        var same = input.Seats.FirstOrDefault(c => string.Equals(c.Seat.Lane.Trim(), proposal.Lane, StringComparison.OrdinalIgnoreCase));
        if (same is not null)
            return (null, SameNameRefusal(input, same));

        return (new(input.Project, proposal.Lane, proposal.Role, null, null, null)
        {
            Areas = [LaneAreaSelector.Parse(proposal.Area)],
            Kind = proposal.Kind,
        }, null);
    }

    /// <summary>The same-named seat refusal: disabled, the identity mismatch, or the exclusion reason.</summary>
    private static CodedText SameNameRefusal(TurnLaneSelectionInput input, TurnLaneCandidate same)
    {
        if (same.Seat.IsDisabled)
            return CodedText.Of(
                TurnLaneRefusalCodes.SameDisabled,
                ConductorMessages.Text("turn.lane.selection#refusal.same.disabled", ("lane", same.Seat.Lane)),
                ("lane", same.Seat.Lane));

        var exclusion = Exclusion(input, same)?.Text;
        return IdentityMismatch(input, same)
            ? CodedText.Of(
                TurnLaneRefusalCodes.SameIdentity,
                ConductorMessages.Text("turn.lane.selection#refusal.same.identity",
                    ("lane", same.Seat.Lane), ("exclusion", exclusion)),
                ("lane", same.Seat.Lane), ("exclusion", exclusion))
            : CodedText.Of(
                TurnLaneRefusalCodes.Same,
                ConductorMessages.Text("turn.lane.selection#refusal.same",
                    ("lane", same.Seat.Lane), ("exclusion", exclusion)),
                ("lane", same.Seat.Lane), ("exclusion", exclusion));
    }

    /// <summary>
    /// The same name but a different identity — another role, another kind,
    /// or an area fit of its own the input does not share — so a new seat
    /// under an occupied name cannot be proposed.
    /// </summary>
    private static bool IdentityMismatch(TurnLaneSelectionInput input, TurnLaneCandidate c)
        => !string.Equals(c.Seat.EffectiveRole, input.Role, StringComparison.OrdinalIgnoreCase)
        || KindMismatch(input, c.Seat) is not null
        || (!IsProducer(input, c.Seat.Lane)
            && c.Fit.Kind is LaneAreaFitKind.Unset
                or LaneAreaFitKind.ScopeRequired or LaneAreaFitKind.Unmeasured);

    private static LaneSeatProposal Proposal(TurnLaneSelectionInput input) => LaneSeatProposal.For(
        input.Project, input.RealAreaKey ?? input.Area.Key, input.Area.HasScope ? input.Area.Scope : null,
        input.Role, input.SeatKind, input.AppKeys);
    private static bool IsNameRefusal(ConductorException ex) => ex.Code
        is "lane.proposal.name.collision" or "lane.proposal.name.unmeasured";

    /// <summary>
    /// The no-candidate refusal, naming the seat Open would derive and the
    /// excluded seats so it is never a bare no-match. The proposal may
    /// itself be refused by its own name check; then no name can be
    /// suggested. A given <paramref name="refusal"/> is added as its own part.
    /// </summary>
    public static ConductorException NoCandidate(
        TurnLaneSelectionInput input, IReadOnlyList<string> excluded, string? refusal = null)
    {
        var kind = input.SeatKind;
        string suggestion;
        try
        {
            var proposal = Proposal(input);
            var existing = excluded.FirstOrDefault(e => e.StartsWith(
                proposal.Lane + " (", StringComparison.OrdinalIgnoreCase));
            suggestion = ConductorMessages.Text("turn.lane.no.candidate#part.suggestion",
                ("lane", proposal.Lane), ("role", input.Role), ("area", proposal.Area), ("kind", kind))
                + (existing is not null
                    ? ConductorMessages.Text("turn.lane.no.candidate#part.suggestion.existing", ("existing", existing))
                    : "");
        }
        catch (ConductorException ex) when (IsNameRefusal(ex))
        {
            suggestion = ConductorMessages.Text("turn.lane.no.candidate#part.suggestion.refused",
                ("code", ex.Code), ("error", ex.Message));
        }

        return ConductorException.Rejected(NoCandidateCode, string.Concat(
            [
                ConductorMessages.Text(NoCandidateCode,
                    ("project", input.Project), ("intent", input.Intent), ("role", input.Role),
                    ("area", input.Area), ("real", RealNote(input)), ("suggestion", suggestion)),
                refusal is null ? "" : $" {ConductorMessages.Text("turn.lane.no.candidate#part.refusal", ("refusal", refusal))}",
                " ",
                ConductorMessages.Text("turn.lane.no.candidate#part.path", ("path", LaneSeatIdentity.OnDemandPath)),
                " ",
                excluded.Count > 0
                    ? ConductorMessages.Text("turn.lane.no.candidate#part.excluded", ("lanes", string.Join(", ", excluded)))
                    : ConductorMessages.Text("turn.lane.no.candidate#part.none"),
                " ",
                ConductorMessages.Text("turn.lane.no.candidate#part.untouched"),
            ]));
    }
}
