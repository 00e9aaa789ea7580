using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The caller's framing of a turn: what the prose is <i>about</i>, not
/// what the dispatch is. A turn with no binding is conversation around
/// the work rather than part of it — gap text between dispatches, a
/// session with no fixed work, or any other typed <c>poll turn note</c>
/// that binds to nothing.
/// </summary>
/// <remarks>
/// The two shipped arms are closed: <see cref="Phase"/> (a task phase)
/// and <see cref="IssueWork"/> (an issue's workflow stage). <see cref="Of"/>
/// validates eagerly — it never builds either arm from an empty token.
/// <para>
/// <see cref="Malformed"/> is deliberate parser-boundary state, not a
/// failure to handle: a caller that supplies some binding tokens but not
/// a complete, valid combination gets a bindingless turn plus a
/// diagnostic, the same as a caller that supplies none. A third arm
/// joins only with a real binding to type.
/// </para>
/// </remarks>
public abstract record TurnRecordBinding
{
    private TurnRecordBinding()
    {
    }

    /// <summary>The human-readable binding line, without verb prefix — or
    /// the reason a malformed binding was rejected.</summary>
    public abstract string Describe();

    // ── construction from the neutral wire ──

    /// <summary>
    /// Binds the parsed tokens of the dispatching verb. Exactly one arm
    /// is valid, keyed by which tokens are present: work coordinates
    /// (task and phase together) or work-item coordinates all three
    /// at once. Nothing supplied, a mix, a partial set, or an empty token
    /// returns an observed <see cref="Malformed"/> with its own reason —
    /// the parser states we observed, never the intent we assume
    /// (observation over inference).
    /// </summary>
    public static TurnRecordBinding Of(int? taskNumber, int? phaseNumber,
        string? issueRef, int? workOrdinal, string? stage)
    {
        bool anyWork = taskNumber is not null || phaseNumber is not null;
        bool anyItem = !string.IsNullOrWhiteSpace(issueRef)
            || workOrdinal is not null
            || !string.IsNullOrWhiteSpace(stage);

        if (anyWork && anyItem)
            return new Malformed(ConductorMessages.Text("turn.binding.malformed#both"));

        if (taskNumber is { } number && phaseNumber is { } phase)
            return new Phase(number, phase);

        if (!string.IsNullOrWhiteSpace(issueRef)
            && workOrdinal is { } ordinal
            && !string.IsNullOrWhiteSpace(stage))
            return new IssueWork(issueRef.Trim(), ordinal, stage.Trim());

        return new Malformed(anyWork || anyItem
            ? ConductorMessages.Text("turn.binding.malformed#partial")
            : ConductorMessages.Text("turn.binding.malformed#none"));
    }

    /// <summary>A task phase — the work a <c>poll dispatch</c> targets.</summary>
    public sealed record Phase(int TaskNumber, int PhaseNumber) : TurnRecordBinding
    {
        public override string Describe() => $"#{TaskNumber} F{PhaseNumber}";
    }

    /// <summary>A work item's workflow stage — the unit a
    /// <c>poll issues work</c> dispatch targets, one turn per stage
    /// hand-off.</summary>
    public sealed record IssueWork(string IssueRef, int Ordinal, string Stage) : TurnRecordBinding
    {
        public override string Describe() => $"{IssueRef} w{Ordinal} ({Stage})";
    }

    /// <summary>A binding verb whose arguments did not form a valid
    /// binding. <see cref="Reason"/> says why, for the note itself.</summary>
    public sealed record Malformed(string Reason) : TurnRecordBinding
    {
        public override string Describe() =>
            ConductorMessages.Text("turn.note.binding.malformed", ("reason", Reason));
    }
}
