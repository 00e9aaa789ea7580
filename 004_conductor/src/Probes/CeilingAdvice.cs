using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Probes;

using static ConductorMessages;

/// <summary>
/// Single shared carrier that turns a measured context ceiling into coded advice notes.
/// <c>TAVAN_YOK</c> and <c>OLCULMEDI</c> do not mean "no limit".
/// </summary>
public static class CeilingAdvice
{
    /// <summary>
    /// All advice notes joined into one text, or <c>null</c> when there is none.
    /// </summary>
    public static string? For(MeasuredCeiling ceiling, long? declaredWindow, string? currentConfigHash = null)
    {
        var notes = Notes(ceiling, declaredWindow, currentConfigHash);
        return notes is { Count: > 0 }
            ? string.Join(" ", notes.Select(n => n.Text))
            : null;
    }

    /// <summary>
    /// Coded advice notes for the ceiling state, followed by the alloc-unobserved note and the
    /// staleness note when they apply. <paramref name="currentConfigHash"/> omitted = no staleness check.
    /// </summary>
    public static IReadOnlyList<CodedText> Notes(MeasuredCeiling ceiling, long? declaredWindow, string? currentConfigHash = null)
    {
        if (ceiling is null) return Array.Empty<CodedText>();
        var note = ceiling.State switch
        {
            "OLCULMEDI" => CodedText.Of("probe.ceiling.advice.unmeasured",
                Text("probe.ceiling.advice#unmeasured")),
            "TAVAN_YOK" => CodedText.Of("probe.ceiling.advice.none",
                Text("probe.ceiling.advice#none", ("runId", ceiling.RunId)),
                ("runId", ceiling.RunId)),
            "TAVAN_VAR" when !ceiling.HasUsableBound => CodedText.Of("probe.ceiling.advice.unreadable",
                Text("probe.ceiling.advice#unreadable", ("runId", ceiling.RunId)),
                ("runId", ceiling.RunId)),
            "TAVAN_VAR" => Bounded(ceiling, declaredWindow),
            _ => null
        };
        if (note is null) return Array.Empty<CodedText>();
        var notes = new List<CodedText> { note };
        if (ceiling.State != "OLCULMEDI" && !ceiling.AllocObserved)
            notes.Add(CodedText.Of("probe.ceiling.advice.alloc.unobserved",
                Text("probe.ceiling.advice#part.alloc.unobserved")));
        var staleness = Staleness(ceiling, currentConfigHash);
        if (staleness is not null) notes.Add(staleness);
        return notes;
    }

    /// <summary>
    /// Compares the measured run's disk config hash with <paramref name="currentConfigHash"/>
    /// through <see cref="MeasurementStaleness"/>.
    /// </summary>
    private static CodedText? Staleness(MeasuredCeiling ceiling, string? currentConfigHash)
    {
        if (ceiling.State == "OLCULMEDI") return null;
        if (string.IsNullOrWhiteSpace(currentConfigHash)) return null;
        var status = MeasurementStaleness.Compare(ceiling.DiskConfigHash, currentConfigHash);
        return MeasurementStaleness.CodedNote(status, ceiling.DiskConfigHash, currentConfigHash);
    }

    /// <summary>
    /// Bounded ceiling: undeclared window, window below the ceiling, or window at/above the ceiling.
    /// </summary>
    private static CodedText? Bounded(MeasuredCeiling ceiling, long? declaredWindow)
    {
        if (declaredWindow is not { } window)
            return CodedText.Of("probe.ceiling.advice.bounded.undeclared",
                Text("probe.ceiling.advice#bounded.undeclared",
                    ("ceiling", ceiling.Ceiling!), ("runId", ceiling.RunId)),
                ("ceiling", ceiling.Ceiling!), ("runId", ceiling.RunId));
        if (!(window >= ceiling.Ceiling))
            return CodedText.Of("probe.ceiling.advice.bounded.below",
                Text("probe.ceiling.advice#bounded.below",
                    ("ceiling", ceiling.Ceiling!), ("runId", ceiling.RunId), ("window", window)),
                ("ceiling", ceiling.Ceiling!), ("runId", ceiling.RunId), ("window", window));
        return CodedText.Of("probe.ceiling.advice.bounded.at",
            Text("probe.ceiling.advice#bounded.at",
                ("ceiling", ceiling.Ceiling!), ("runId", ceiling.RunId), ("window", window)),
            ("ceiling", ceiling.Ceiling!), ("runId", ceiling.RunId), ("window", window));
    }
}
