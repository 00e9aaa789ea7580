/*
 * Finds the single branch that carries a lane's work commit, so an accepted turn knows which
 * branch to take it from. ResolveAsync asks git for every branch containing the commit and filters
 * out the target, evidence branches and holds owned elsewhere. When several remain, FromLedger
 * consults the writer lane list; otherwise non-hold branches beat holds. Soft oddities go to the
 * caller's warnings list, and no match or several matches throw.
 */
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Git is reached only through runGit, which receives the argument list, the repository path and
/// the token.
/// </summary>
internal sealed class TurnLaneBranchResolver(Func<IReadOnlyList<string>, string, CancellationToken, Task<ProcessResult>> runGit)
{
	public async Task<string> ResolveAsync(
		string laneCommit, string targetBranch, string appKey, string repoPath,
		int taskNumber, string taskRef, int phaseNumber,
		IReadOnlyCollection<string> writerLaneBranches,
		List<string> warnings, CancellationToken ct)
	{
		// The short refname format yields one bare branch name per line, which the split below
		// relies on.
		var refs = await runGit(new[] { "branch", "--contains", laneCommit, "--format=%(refname:short)" }, repoPath, ct);
		if (!refs.Success)
		{
			throw ConductorException.Instrument(
				"turn.accept.lane.branch.unreadable",
				ConductorMessages.Text("turn.accept.lane.branch.unreadable", ("exitCode", refs.ExitCode), ("tail", TurnSessionHost.Tail(refs.Stderr, refs.Stdout))));
		}
		var candidates = refs.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Where(b => !string.Equals(b, targetBranch, StringComparison.Ordinal))
			.Where(b => !b.StartsWith("evidence/", StringComparison.Ordinal))
			.Where(b => !b.StartsWith("conductor/hold/", StringComparison.Ordinal)
				|| PhaseCommitOwner.ParseHold(b) is { } o && o.Is(taskRef, taskNumber, phaseNumber))
			.Distinct(StringComparer.Ordinal)
			.ToList();
		var holds = candidates.Where(b => b.StartsWith("conductor/hold/", StringComparison.Ordinal)).ToList();
		if (candidates.Count > 1)
		{
			// Several lane branches can contain the same prepared work commit. A unique ledger
			// owner is a complete source; when the ledger is silent, prefer the final lane branch
			// over the hold that preserved the work, and only then retain a lone surviving hold.
			var owned = FromLedger(candidates, holds, writerLaneBranches);
			if (owned is not null)
			{
				// The warning is raised only when the ledger settled a real choice: a non-hold
				// count other than one, or a chosen hold.
				if (candidates.Count - holds.Count != 1 || owned.StartsWith("conductor/hold/", StringComparison.Ordinal)) warnings.Add(ConductorMessages.Text(
					"turn.warning.lane.branch.ledger.resolved",
					("commit", laneCommit), ("branches", string.Join(", ", candidates)), ("owned", owned)));
				return owned;
			}
		}
		// For example, [conductor/prepare-app-7, conductor/hold/x] with no ledger answer leaves
		// just the prepare branch; a list of holds alone is kept.
		if (candidates.Count > holds.Count && holds.Count > 0)
			candidates = candidates.Except(holds, StringComparer.Ordinal).ToList();
		if (candidates.Count == 0) throw ConductorException.Rejected("turn.accept.lane.branch.unresolved", ConductorMessages.Text("turn.accept.lane.branch.unresolved", ("commit", laneCommit), ("targetBranch", targetBranch)));
		if (candidates.Count > 1) throw ConductorException.Rejected("turn.accept.lane.branch.ambiguous", ConductorMessages.Text("turn.accept.lane.branch.ambiguous", ("commit", laneCommit), ("branches", string.Join(", ", candidates))));

		var branch = candidates[0];
		var expectedPrefix = $"conductor/prepare-{appKey}-";
		if (!branch.StartsWith(expectedPrefix, StringComparison.Ordinal) && !branch.StartsWith("conductor/hold/", StringComparison.Ordinal))
			warnings.Add(ConductorMessages.Text("turn.warning.lane.branch.unexpected.name", ("branch", branch), ("expected", expectedPrefix)));
		// An empty writer list turns this check off.
		if (writerLaneBranches.Count > 0 && !writerLaneBranches.Contains(branch, StringComparer.Ordinal)
			&& !branch.StartsWith("conductor/hold/", StringComparison.Ordinal))
			warnings.Add(ConductorMessages.Text("turn.warning.lane.branch.not.writer", ("branch", branch), ("writers", string.Join(", ", writerLaneBranches))));
		return branch;
	}

	private static string? FromLedger(
		IReadOnlyList<string> candidates, IReadOnlyList<string> ownHolds,
		IReadOnlyCollection<string> writerLaneBranches)
	{
		if (writerLaneBranches.Count == 0) return null;
		var lane = candidates.Where(b => writerLaneBranches.Contains(b, StringComparer.Ordinal)).ToList();
		// Exactly one writer branch wins; with none, a single own hold is used; anything else
		// returns null so the caller falls back.
		return lane.Count switch { 1 => lane[0], 0 when ownHolds.Count == 1 => ownHolds[0], _ => null };
	}
}
