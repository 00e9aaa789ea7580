using PriroTec.Conductor.Dispatch;
using PriroTec.ProbeSuite.Orchestration.Code;

namespace PriroTec.Conductor.Probes;

/// <summary>The production <see cref="ICodeChangeGate"/> — the in-repo <see cref="ChangeGate"/> walked
/// over the in-band <c>numstat</c> the worker returned. Status-agnostic by design: it is given only the
/// numstat, never the fence status, so a withheld or failed tool call cannot read as "no changes".
/// Stateless, so one instance serves every run.</summary>
public sealed class CodeProbeChangeGate : ICodeChangeGate
{
    public CodeChangeGateVerdict Evaluate(
        string? numstat,
        CodeChangeGateConfig config,
        IReadOnlyList<string>? allowedPaths)
    {
        ArgumentNullException.ThrowIfNull(config);
        var parsed = ChangeGate.ParseNumstatDetailed(numstat);
        // runCone mints the path whitelist from the run cone; contract mode IS the whitelist, so the
        // scope clause is skipped and ScopeIsContract carries the intent down the wire.
        var cone = string.Equals(config.ScopeFrom, "runCone", StringComparison.Ordinal)
            ? allowedPaths
            : null;
        var options = new ChangeGateOptions(cone, config.MaxNetDeletions, config.RequireChanges, config.ScopeIsContract);
        var result = ChangeGate.Evaluate(parsed, options);
        return new CodeChangeGateVerdict(
            Passed: result.Passed,
            ChangedFileCount: parsed.Changes.Count,
            ViolationCodes: result.Violations.Select(v => v.Code).ToList(),
            ObservationCodes: result.Observations.Select(o => o.Code).ToList());
    }
}
