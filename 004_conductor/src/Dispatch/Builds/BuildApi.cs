using PriroTec.Conductor.Dispatch.Workflows;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>One step line in a build detail. <see cref="Note"/> is the readable step note; <see cref="Command"/> is the command the step ran; a captured output is kept
/// as its line count plus its trailing tail; <paramref name="Tests"/> is the optional test tally record, null when the step has none; <paramref name="Timings"/> is the
/// optional timing record, null when absent; and <paramref name="NoteParts"/> are the note parsed into coded parts, null when the note carries none.
/// <paramref name="ExitCode"/> and <paramref name="DurationMs"/> are the step's measurements.</summary>
public sealed record BuildStepView(
	string Name,
	long DurationMs,
	int? ExitCode = null,
	TestCounts? Tests = null,
	string? Note = null,
	string? Command = null,
	int? OutputLines = null,
	string? OutputTail = null,
	TestTimings? Timings = null,
	IReadOnlyList<CodedPart>? NoteParts = null)
{
}
