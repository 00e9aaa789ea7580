using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Pure capability-gate derivation over probe-suite register cells. Each role
/// gate is CAPABILITY EVIDENCE, not role selection: the deriver never selects
/// a model. Zero provider I/O and zero persistence writes: the deriver only
/// classifies cells that have already been published.
/// A model carrying a RED-PRE cell derives ELENDI for every role gate.
/// A GECER cell derives ADAY, a candidate that still needs approval.
/// </summary>
public static class RolePinDeriver
{
    // The CLI path axis: its result class is classified like any gate
    // (GECER → ADAY, RED-E → RED, KOSULAMADI → KOSULAMADI, RED-PRE → ELENDI,
    // everything else → BELIRSIZ).
    public const string PathAxis = "yol";

    // kabiliyet/kod is the coding capability axis.
    public const string CodeCapabilityAxis = "kabiliyet/kod";

    // Slot name for verdict notes.
    public const string NotesSlot = "notes";

    // Role rows: (role, gate axis, reason when the role has no gate axis).
    // A role without a gate axis derives SERTIFIKA-DISI.
    internal static readonly (string Role, string? Axis, CodedText NoGate)[] RoleGates =
    [
        // Retired lane: dispatch is not a model-capability gate and is not probed.
        ("dispatch", null, CodedText.Of("probe.role.gate.retired", ConductorMessages.Text("probe.role.pin.no.gate#retired"))),
        ("kod", "kabiliyet/kod", null!),
        ("review", "kabiliyet/review", null!),
        ("disiplinli-ajan", null, NoGate),
    ];

    private static CodedText NoGate => CodedText.Of("probe.role.gate.absent", ConductorMessages.Text("probe.role.pin.no.gate#absent"));

    // Derive the role gate verdicts for ONE model from its published register
    // cells. The model key is taken from the first cell.
    public static IReadOnlyList<RoleVerdict> Derive(IReadOnlyList<ProbeRegisterCell> modelCells)
    {
        if (modelCells.Count == 0) return [];
        var modelKey = modelCells[0].ModelKey;
        // A model carrying a RED-PRE cell is ELENDI for every role gate and
        // for the path gate.
        if (modelCells.Any(c => c.ResultClass == "RED-PRE"))
        {
            // RED-PRE = setup/readiness failure — the candidate was never
            // exercised, so no gate is derived from a measurement.
            var reason = CodedText.Of("probe.role.preflight.red", ConductorMessages.Text("probe.role.pin.preflight.red"));
            return RoleGates.Select(g => new RoleVerdict(modelKey, g.Role, "ELENDI", "ELENDI", false,
                "unknown", "unknown",
                reason, reason, [])).ToList();
        }

        var pathVerdict = ClassifyPath(modelCells);
        var verdicts = new List<RoleVerdict>();
        foreach (var (role, capabilityAxis, noGateReason) in RoleGates)
        {
            if (capabilityAxis is null)
            {
                verdicts.Add(new RoleVerdict(modelKey, role, "SERTIFIKA-DISI",
                    pathVerdict.Class, false, pathVerdict.Topology, pathVerdict.Reasoning, noGateReason ?? NoGate, pathVerdict.Coded, pathVerdict.Parts));
                continue;
            }
            var axisCells = modelCells.Where(c => MeasurementAxisIds.SameAxis(c.Axis, capabilityAxis)).ToList();
            var published = axisCells.Where(Published).ToList();
            var unpublished = axisCells.Count - published.Count;
            // Zero published cells with at least one axis cell: the gate axis was measured but
            // nothing is published — named as unpublished, never as the no-measurement fallthrough below.
            if (published.Count == 0 && unpublished > 0)
            {
                var pickedEarly = axisCells[0];
                verdicts.Add(new RoleVerdict(modelKey, role, "BELIRSIZ", pathVerdict.Class, false,
                    pickedEarly.Topology, pickedEarly.Reasoning,
                    CodedText.Of("probe.role.gate.unpublished", ConductorMessages.Text("probe.role.pin.gate.unpublished", ("unpublished", unpublished)), ("unpublished", unpublished)), pathVerdict.Coded, pathVerdict.Parts));
                continue;
            }
            if (published.Count == 0)
            {
                verdicts.Add(new RoleVerdict(modelKey, role, "BELIRSIZ", pathVerdict.Class, false,
                    "unknown", "unknown", ClassifyGate(null).Reason, pathVerdict.Coded, pathVerdict.Parts));
                continue;
            }
            foreach (var cell in published.OrderBy(c => c.Topology, StringComparer.Ordinal).ThenBy(c => c.Reasoning, StringComparer.Ordinal))
            {
                var verdict = RequireTraceability(
                    ClassifyGate(cell.ResultClass, cell.Detail), cell);
                verdicts.Add(new RoleVerdict(modelKey, role, verdict.Class, pathVerdict.Class,
                    verdict.Class == "ADAY" && pathVerdict.Class == "ADAY",
                    cell.Topology, cell.Reasoning, verdict.Reason, pathVerdict.Coded, pathVerdict.Parts));
            }
        }
        return verdicts;
    }

    // Path-facet seam: the same classification as Derive uses, so every
    // caller sees the same path verdict.
    public static PathVerdict DerivePathGate(IReadOnlyList<ProbeRegisterCell> modelCells) =>
        ClassifyPath(modelCells);

    // Path gate from the published path-axis cells: no published cell derives
    // BELIRSIZ (not run or unpublished); differing gate classes derive
    // BELIRSIZ as a conflict; otherwise the common gate class is the verdict.
    private static PathVerdict ClassifyPath(IReadOnlyList<ProbeRegisterCell> modelCells)
    {
        var pathCells = modelCells.Where(c => MeasurementAxisIds.SameAxis(c.Axis, PathAxis)).ToList();
        var publishedPath = pathCells.Where(Published).ToList();
        var unpublishedPath = pathCells.Count - publishedPath.Count;
        if (publishedPath.Count == 0)
        {
            var topology = "BELIRSIZ";
            var reasoning = "unknown";
            var diskConfigHash = "unknown";
            var coded = unpublishedPath <= 0
                ? CodedText.Of("probe.role.path.not.run", ConductorMessages.Text("probe.role.pin.path#not.run"))
                : CodedText.Of("probe.role.path.unpublished", ConductorMessages.Text("probe.role.pin.path#unpublished", ("unpublished", unpublishedPath)), ("unpublished", unpublishedPath));
            return new PathVerdict(topology, reasoning, diskConfigHash, coded, [], UnpublishedCount: unpublishedPath);
        }

        var gateClasses = publishedPath.Select(c => ClassifyGate(c.ResultClass).Class)
            .Distinct(StringComparer.Ordinal).ToList();
        if (gateClasses.Count > 1)
        {
            var topology = "BELIRSIZ";
            var reasoning = "unknown";
            var diskConfigHash = "unknown";
            return new PathVerdict(
                topology, reasoning, diskConfigHash,
                CodedText.Of("probe.role.path.conflict", ConductorMessages.Text("probe.role.pin.path#conflict", ("classes", string.Join(" / ", gateClasses))), ("classes", gateClasses.ToArray())),
                [], CellCount: publishedPath.Count, UnpublishedCount: unpublishedPath);
        }
        // An ADAY path counts only when every published cell is traceable;
        // otherwise it derives BELIRSIZ.
        var gateClass = gateClasses[0];
        var untraceableCells = publishedPath.Count(c => gateClass == "ADAY" && !Traceable(c));
        if (gateClass == "ADAY" && untraceableCells > 0)
        {
            var topology = "BELIRSIZ";
            var reasoning = "unknown";
            var diskConfigHash = "unknown";
            return new PathVerdict(
                topology, reasoning, diskConfigHash,
                CodedText.Of("probe.role.path.untraceable", ConductorMessages.Text("probe.role.pin.path#untraceable", ("cells", publishedPath.Count), ("untraceable", untraceableCells)), ("cells", publishedPath.Count), ("untraceable", untraceableCells)),
                [], CellCount: publishedPath.Count, UnpublishedCount: unpublishedPath);
        }
        var picked = publishedPath[0];
        var gateVerdict = ClassifyGate(picked.ResultClass, picked.Detail);
        IReadOnlyList<CodedPart> parts = unpublishedPath <= 0 ? []
            : [CodedText.Of("probe.role.path.part.unpublished.ignored", ConductorMessages.Text("probe.role.pin.path#part.unpublished.ignored", ("unpublished", unpublishedPath)), ("unpublished", unpublishedPath)).Part(NotesSlot)];
        return new PathVerdict(gateClass, picked.Topology, picked.Reasoning,
            gateVerdict.Reason, parts, CellCount: publishedPath.Count, UnpublishedCount: unpublishedPath);
    }

    internal static string Join(CodedText main, IReadOnlyList<CodedPart> parts) =>
        parts.Count == 0 ? main.Text : main.Text + " " + string.Join(" ", parts.Select(p => p.Text));

    // Gate class from result_class: GECER → ADAY; RED-E = measured below
    // threshold → RED; RED-PRE → ELENDI; OLCULDU does NOT infer adequacy
    // without a passing result class → BELIRSIZ; KOSULAMADI → KOSULAMADI;
    // KOSULMADI, no result and unknown classes → BELIRSIZ.
    private sealed record GateVerdict(string Class, CodedText Reason);

    public sealed record PathVerdict(string Class, string Topology, string Reasoning,
        CodedText Coded, IReadOnlyList<CodedPart> Parts, int CellCount = 0, int UnpublishedCount = 0)
    {
        public string Reason => Join(Coded, Parts);
    }

    private static GateVerdict ClassifyGate(string? resultClass, string? detail = null) => resultClass switch
    {
        null => new GateVerdict("BELIRSIZ", Gate("probe.role.class.none", ConductorMessages.Text("probe.role.pin.gate.class#none"))),
        "GECER" => new GateVerdict("ADAY", Gate("probe.role.class.passed", ConductorMessages.Text("probe.role.pin.gate.class#passed"))),
        // RED-E = measured threshold miss → RED
        "RED-E" => new GateVerdict("RED", Gate("probe.role.class.below", ConductorMessages.Text("probe.role.pin.gate.class#below"))),
        // RED-PRE is already handled by the guard in Derive
        "RED-PRE" => new GateVerdict("ELENDI", Gate("probe.role.class.preflight", ConductorMessages.Text("probe.role.pin.gate.class#preflight"))),
        "OLCULDU" => new GateVerdict("BELIRSIZ", !string.IsNullOrWhiteSpace(detail) ? CodedText.Of("probe.role.class.measured.detail", ConductorMessages.Text("probe.role.pin.gate.class#measured.detail", ("detail", detail)), ("detail", detail)) : Gate("probe.role.class.measured", ConductorMessages.Text("probe.role.pin.gate.class#measured"))),
        "KOSULAMADI" => new GateVerdict("KOSULAMADI", Gate("probe.role.class.blocked", ConductorMessages.Text("probe.role.pin.gate.class#blocked"))),
        "KOSULMADI" => new GateVerdict("BELIRSIZ", Gate("probe.role.class.not.run", ConductorMessages.Text("probe.role.pin.gate.class#not.run"))),
        _ => new GateVerdict("BELIRSIZ", CodedText.Of("probe.role.class.unknown", ConductorMessages.Text("probe.role.pin.gate.class#unknown", ("class", resultClass)), ("class", resultClass))),
    };

    private static CodedText Gate(string code, string text) => CodedText.Of(code, text);

    internal static bool Traceable(ProbeRegisterCell cell) =>
        !string.IsNullOrWhiteSpace(cell.DiskConfigHash);

    // A cell is published once its set_count is at least two; a pending row
    // (set_count NULL) is never published.
    internal static bool Published(ProbeRegisterCell cell) => cell.SetCount is >= 2;

    // A non-traceable ADAY derives BELIRSIZ with the predicate named,
    // never a guessed approve.
    private static GateVerdict RequireTraceability(GateVerdict verdict, ProbeRegisterCell cell) =>
        verdict.Class == "ADAY" && !Traceable(cell)
            ? new GateVerdict("BELIRSIZ", CodedText.Of("probe.role.gate.untraceable", ConductorMessages.Text("probe.role.pin.gate.untraceable", ("predicate", "Traceable")), ("predicate", "Traceable")))
            : verdict;
}
