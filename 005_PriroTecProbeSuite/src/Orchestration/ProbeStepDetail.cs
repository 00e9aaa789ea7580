using PriroTec.ProbeSuite.Orchestration.Presentation;
using PriroTec.ProbeSuite.Orchestration.Screens;
using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// The <b>structured</b> payload a probe runner delivers through <see cref="ProbeStepEvent.Detail"/> — the
/// same facts its step line already carries as text, but as discrete, named values a live consumer can
/// render without re-parsing that line. Every property is optional, because a runner fills only what it
/// actually knows: a step with nothing structured to say carries no detail at all (<see cref="ProbeStepEvent.Detail"/>
/// is <c>null</c>), and a runner with no live consumer never builds one.
/// </summary>
public sealed record ProbeStepDetail(
    string? CandidateVerdict = null,      // Probe-Ecli  — "accepted" / "refused" / "malformed"
    string? ReasonCheck = null,           // Probe-Review — "ok" / "missing" when a reason key applies, else null (n/a)
    IReadOnlyList<string>? MissingMentions = null, // Probe-Review — the names a reason key failed to cite, else none
    string? ApplyMode = null,             // Probe-Review — "ignore-whitespace" for the apply-iws case, else null
    long? Window = null,                  // Probe-Ceiling — the context window a step is about
    double? TokensPerSecond = null,       // Probe-Ceiling — a measured run's throughput
    int? HeadroomMib = null,              // Probe-Ceiling — measured or estimated free memory at that window
    string? WindowVerdict = null);        // Probe-Ceiling — "ok" / "too-big" / "stalled" / "crashed" / "unverified"

/// <summary>
/// Where a probe step becomes a <see cref="CodedNote"/>. Each note carries BOTH <c>.Text</c>
/// (what the <c>Progress</c> channel carries, so no consumer breaks) AND its code — a
/// rendering consumer translates the note, a file-writing consumer keeps the text, and a consumer
/// that ignores notes entirely is unaffected.
/// </summary>
public static class ProbeStepNotes
{
    public static CodedNote CeilingDiskConfig(ScreenConfigResolution config) =>
        CodedNote.Of("probe.step.ceiling.disk.config",
            $"[{config.OriginText}] {config.Snapshot.Summary}",
            ("origin", config.Origin.ToString()), ("state", config.Snapshot.State.ToString()));

    public static CodedNote CeilingHardware(HardwareSignature hardware)
    {
        if (hardware.CapacityKnown)
        {
            return CodedNote.Of("probe.step.ceiling.hardware",
                $"{hardware.Gpus.Count} kart · VRAM {hardware.TotalVramMib} MiB · RAM {hardware.SystemRamMib} MiB",
                ("gpus", hardware.Gpus.Count), ("vramMib", hardware.TotalVramMib), ("ramMib", hardware.SystemRamMib));
        }

        var reason = hardware.GpuBlock ?? hardware.MemoryBlock;
        var reasonNote = hardware.GpuBlock == null ? hardware.MemoryBlockCode : hardware.GpuBlockCode;
        var reasonParams = hardware.GpuBlock == null ? hardware.MemoryBlockParams : hardware.GpuBlockParams;
        if (reason == null)
        {
            return CodedNote.Of("probe.step.ceiling.hardware.unknown", "imza EKSIK: (sebep yok)");
        }

        var text = "imza EKSIK: " + reason;
        var note = CodedNote.Of("probe.step.ceiling.hardware.missing", text);
        return reasonNote != null && reasonParams != null ? note.With("notes", new CodedNote(reasonNote, reasonParams, reason), text) : note;
    }

    // ── probe-ceiling ────────

    public static CodedNote CeilingBaseline(long window) =>
        CodedNote.Of("probe.step.ceiling.baseline", $"taban {window}", ("window", window));

    public static CodedNote CeilingSearchTop(long window) =>
        CodedNote.Of("probe.step.ceiling.search.top", $"arama ustu {window}", ("window", window));

    public static CodedNote CeilingVerify() =>
        CodedNote.Of("probe.step.ceiling.verify", "arama ustu GECTI -- dogrulamaya giriyor");

    public static CodedNote CeilingSearch(long window) =>
        CodedNote.Of("probe.step.ceiling.search", $"pencere {window}", ("window", window));

    public static CodedNote CeilingWindow(long window, string verdict, double? tps, int? headroomMib) =>
        CodedNote.Of("probe.step.ceiling.window", $"pencere {window}: {verdict}{(tps is { } t ? $" · {t:0.#} t/s" : "")}{(headroomMib is { } h ? $" · pay {h} MiB" : "")}",
            ("window", window), ("verdict", verdict), ("tps", tps is { } t2 ? Math.Round(t2, 1, MidpointRounding.AwayFromZero) : null), ("headroomMib", headroomMib));

    // ── probe-drive: the long-running step, narrated phase by phase (settle, load, run, verdict) ──

    public static CodedNote DriveSettle() =>
        CodedNote.Of("probe.step.drive.settle", "GPU bosaltiliyor");

    public static CodedNote DriveLoad(string model, long context) =>
        CodedNote.Of("probe.step.drive.load", $"{model} @ {context}", ("model", model), ("context", context));

    public static CodedNote DriveRun() =>
        CodedNote.Of("probe.step.drive.run", "claude CLI kosuyor");

    public static CodedNote DriveVerdict(string verdict, TimeSpan elapsed, int toolCalls) =>
        CodedNote.Of("probe.step.drive.verdict", $"{verdict} ({elapsed.TotalSeconds:0} sn, {toolCalls} tool call)",
            ("verdict", verdict),
            ("seconds", Math.Round(elapsed.TotalSeconds, MidpointRounding.AwayFromZero)),
            ("toolCalls", toolCalls));

    // probe-code: one step per distinct event. The baseline reads as what it is — a pre-gate against
    // this check — so its verdict is not mistaken for the attempt's.

    public static CodedNote CodeBaselineSuite(string check) =>
        CodedNote.Of("probe.step.code.baseline.suite", check, ("check", check));

    public static CodedNote CodeRun(string verdict, bool gradable) =>
        gradable
            ? CodedNote.Of("probe.step.code.run", verdict, ("verdict", verdict))
            : CodedNote.Of("probe.step.code.run.ungradable", verdict + " (notlanamaz)", ("verdict", verdict));

    public static CodedNote ECliTrap(string verdict, bool malformed) =>
        malformed
            ? CodedNote.Of("probe.step.ecli.trap.malformed", verdict + " (malformed)", ("verdict", verdict))
            : CodedNote.Of("probe.step.ecli.trap", verdict, ("verdict", verdict));

    public static CodedNote ReviewCase(string verdict, string reason, bool applies, IReadOnlyList<string> missing, string applyMode) =>
        CodedNote.Of("probe.step.review.case", verdict + (reason == "n/a" ? "" : " gerekce:" + reason) + (applyMode == "ignore-whitespace" ? " (apply:iws)" : ""),
            ("verdict", verdict), ("reasonCheck", applies ? (missing.Count == 0 ? "ok" : "missing") : null), ("missing", missing.ToArray()), ("applyMode", applyMode));

    public static CodedNote PreflightConfig(LoadConfigSnapshot config) =>
        CodedNote.Of("probe.step.preflight.config", config.Summary, ("state", config.State.ToString()));

    public static CodedNote Load(string model) => CodedNote.Of("probe.step.load", "status:loaded model:" + model, ("model", model));
    public static CodedNote Unload(int count) => CodedNote.Of("probe.step.unload", $"unloaded {count}", ("count", count));

    // ── probe-effort (per sample) ──

    public static CodedNote EffortLoad(string model, long context) =>
        CodedNote.Of("probe.step.effort.load", $"{model} @ {context}", ("model", model), ("context", context));

    public static CodedNote EffortRequest(string effort, string question, int repeat, int? outputTokens, string reaction) =>
        CodedNote.Of("probe.step.effort.request", $"{effort} {question}#{repeat}: {(outputTokens is { } t ? $"{t} token" : "yanit yok")} · {reaction}",
            ("effort", effort), ("question", question), ("repeat", repeat), ("outputTokens", outputTokens), ("reaction", reaction));

    // ── the screen outcome's verdict; a setup block is reported by its own note instead. ──

    public static CodedNote ScreenVerdict(ScreenRunOutcome outcome) =>
        outcome.SetupBlock != null
            ? outcome.SetupBlockNote
            : CodedNote.Of("probe.step.screen.verdict", outcome.Verdict, ("verdict", outcome.Verdict));
}
