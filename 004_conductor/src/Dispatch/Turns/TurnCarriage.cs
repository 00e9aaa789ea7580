/*
 * Decides whether a dependency phase's commit is carried into a worktree's HEAD, first by git
 * ancestry and then by resolutions recorded in the ledger. Git runs through the injected delegate,
 * where exit code 0 means ancestor, 1 means not, and anything else is unmeasured.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Process;

namespace PriroTec.Conductor.Dispatch.Turns;

internal sealed class TurnCarriage
{
    private ITurnLedger _ledger;

    private Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> _runGit;

    public TurnCarriage(ITurnLedger ledger, Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit)
    {
        _ledger = ledger;
        _runGit = runGit;
    }

    /// <summary>
    /// Checks run in order and the first match wins; a failing git call returns before any ledger
    /// lookup.
    /// </summary>
    public async Task<LinkCarriage> MeasureAsync(int taskNumber, int targetPhase, int? resolvesPhase, int dependencyPhase, string commit, string headPath, CancellationToken ct)
    {
        var sameTask = await _runGit(new[] { "merge-base", "--is-ancestor", commit, "HEAD" }, headPath, ct);
        if (sameTask.ExitCode == 0)
            return new LinkCarriage(CarriageKind.Ancestor);
        // Any code other than 0 or 1 means git itself failed, so the result keeps the code and the
        // output tail.
        if (sameTask.ExitCode != 1)
            return new LinkCarriage(CarriageKind.Unmeasured, ExitCode: sameTask.ExitCode, Output: TurnSessionHost.Tail(sameTask.Stderr, sameTask.Stdout));
        // When the target phase resolves this dependency, it is the one carrying it.
        if (resolvesPhase == dependencyPhase)
            return new LinkCarriage(CarriageKind.Resolving, ResolutionPhase: targetPhase);
        var recorded = _ledger.FindResolution(taskNumber, targetPhase);
        if (recorded is not null && recorded.OriginalPhase == dependencyPhase)
            return new LinkCarriage(CarriageKind.Resolving, ResolutionPhase: targetPhase, CarriedCommit: recorded.CarriedCommit);
        var found = await CarriedByAsync(taskNumber, dependencyPhase, headPath, ct);
        return found is null
            ? new LinkCarriage(CarriageKind.NotCarried)
            : new LinkCarriage(CarriageKind.CarriedByResolution, ResolutionPhase: found.ResolutionPhase, CarriedCommit: found.CarriedCommit);
    }

    public PhaseResolution? OpenResolutionOf(int taskNumber, int phaseNumber) =>
        _ledger.ListResolutionsOf(taskNumber, phaseNumber).FirstOrDefault(r => !r.Carried);

    /// <summary>
    /// Returns the first carried resolution whose commit is an ancestor of HEAD; any nonzero git
    /// exit just skips that resolution.
    /// </summary>
    public async Task<PhaseResolution?> CarriedByAsync(int taskNumber, int phaseNumber, string headPath, CancellationToken ct)
    {
        foreach (var resolution in _ledger.ListResolutionsOf(taskNumber, phaseNumber).Where(r => r.Carried))
        {
            var ancestor = await _runGit(new[] { "merge-base", "--is-ancestor", resolution.CarriedCommit, "HEAD" }, headPath, ct);
            if (ancestor.ExitCode == 0)
                return resolution;
        }
        return null;
    }
}
