using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>The per-job knob only. Everything else is resolved at dispatch time.</summary>
public sealed record BuildGateSelection(bool? Enabled = null);

/// <summary>
/// The product-owned answer to "which CI runs behind <c>DONE:…CondComp</c>". Layered the one
/// way every knob in Conductor layers: per-job selection, then <c>build.gate</c> project
/// config, then the registered target record. Why a value and not a volunteered fact: the
/// same folder can be a product one day and a quarantined scrap the next, so the steps are
/// resolved where the job is typed, and the briefing shows the answer — no worker is trusted
/// to re-derive which command means make-the-trees-agree.
/// </summary>
public sealed record EffectiveBuildGate(
    bool Enabled,
    IReadOnlyList<string> Overridden,
    IReadOnlyList<string>? Steps = null,
    string? PlanNote = null)
{
    public const string Configuration = "Release";

    public string Source => Steps is null
        ? "target-unregistered"
        : Overridden.Count > 0
            ? "dispatch"
            : "config";

    public bool CanMeasure => Enabled && Steps is not null;

    /// <summary>One line for a requirement we will not credit because nothing could measure it.</summary>
    public BuildGateEvaluation? Unmeasured()
    {
        return CanMeasure ? null : new BuildGateEvaluation(
            BuildGateOutcome.Skipped,
            ConductorMessages.Text("build.gate.skipped", ("gate", Describe())));
    }

    public string Describe()
    {
        var plan = Steps is null
            ? ConductorMessages.Text(
                "build.gate.plan#part.unregistered",
                ("note", PlanNote ?? ConductorMessages.Text("build.gate.plan#part.no.record")))
            : PlanNote is null ? string.Join(" ; ", Steps) : string.Join(" ; ", Steps) + " [" + PlanNote + "]";
        var provenance = Overridden.Count == 0
            ? Source
            : Source + ": " + string.Join(", ", Overridden);
        return $"enabled={Enabled.ToString().ToLowerInvariant()}, plan={plan} ({provenance})";
    }
}
