using PriroTec.Conductor.Messages;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Measured build gate. Why: a configured-only command letter is nominal and unmeasured
/// while the runner keeps V=0 underreport reliance green-shaped unless target discipline
/// records an exact build run.
/// </summary>
public sealed partial record BuildGateRun(
    string Stage,
    string Command,
    int OutputLines,
    string OutputTail,
    string? Commit = null,
    int? ExitCode = null)
{
    /// <summary>Set only for acceptance gates that borrowed a concluded build.</summary>
    [JsonIgnore]
    public string? ExhaustedBy { get; init; }

    public bool Green => ExitCode == 0;

    /// <summary>Surec basladi ve cikis kodu olculdu.</summary>
    public bool Measured => ExitCode is not null;

    public string Describe()
    {
        var trimmed = OutputLines <= 40
            ? string.Empty
            : ConductorMessages.Text("build.gate.run#part.trimmed", ("max", 40));
        return ConductorMessages.Text(
            "build.gate.run",
            ("stage", Stage),
            ("exit", Measured ? ExitCode!.Value.ToString() : ConductorMessages.Text("build.gate.run#part.unmeasured")),
            ("commit", Commit ?? ConductorMessages.Text("build.gate.run#part.commit.unread")),
            ("command", Command),
            ("lines", OutputLines),
            ("trimmed", trimmed));
    }
}

/// <summary>
/// Product verdict over the runner's gate outcome. CondComp is a truth table, not wall time:
/// CI passed with zero warnings or CI failed; neither red CI nor an in-flight build is GREEN.
/// Why: <c>DONE:…CondComp</c> used to credit any letter count, including a still-running gate.
/// </summary>
public sealed record BuildGateEvaluation(
    BuildGateOutcome Outcome,
    string Note,
    BuildGateRun? Baseline = null,
    BuildGateRun? Result = null,
    string? BaselineJobId = null,
    string? ResultJobId = null,
    string? ProducerJobId = null,
    BuildGateRun? Producer = null,
    BuildGateAttribution? Attribution = null,
    BuildAcceptIntervening? Intervening = null);
