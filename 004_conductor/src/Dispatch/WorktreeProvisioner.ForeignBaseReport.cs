/*
 * Warns when a lane's base carries commits that main lacks and that are foreign to the request,
 * adding messages to the caller's warnings list instead of failing.
 */
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch;

public sealed partial class WorktreeProvisioner
{
    async Task ReportForeignBaseCommitsAsync(
        LaneBaseRequest request, string worktreePath, string baseCommit, string mainHead, CancellationToken ct, List<string> warnings)
    {
        // Lists commits reachable from baseCommit but not from mainHead, using git's caret
        // exclusion.
        IReadOnlyList<LaneCommit>? commits = await LogAsync(worktreePath, [baseCommit, "^" + mainHead], ct);
        // A null log means the range could not be read, which gets its own warning rather than
        // counting as empty.
        if (commits is null)
        {
            warnings.Add(ConductorMessages.Text("turn.warning.lane.base.under.unread", ("base", Short(baseCommit))));
            return;
        }

        var foreign = commits.Where(commit => IsForeignBaseCommit(commit, request)).ToList();
        // All foreign commits share one warning, joined by semicolons; with none, nothing is
        // added.
        if (foreign.Count > 0)
            warnings.Add(ConductorMessages.Text("turn.warning.lane.base.foreign",
                ("base", Short(baseCommit)),
                ("commits", string.Join("; ", foreign.Select(c => c.Describe())))));
    }
}
