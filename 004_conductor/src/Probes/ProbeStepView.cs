/*
 * Immutable view of one probe step's expected and actual result, outcome, reason, timing and
 * evidence path.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Probes;

public sealed record ProbeStepView(string SetLabel, string Axis, string StepId, int Repeat, string Expected, string Got, string Outcome, string Reason, double? Seconds, string EvidencePath, IReadOnlyList<CodedPart>? ReasonParts = null);
