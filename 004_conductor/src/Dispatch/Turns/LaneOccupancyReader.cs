using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Reads lane occupancy as a pure read with no side effects.
/// </summary>
public sealed class LaneOccupancyReader
{
    /// <summary>
    /// The effective seat overrides this reading is built from.
    /// </summary>
    private ILaneSeatStore _laneSeats;

    /// <summary>
    /// The lane-tree registry; never mutated by a read.
    /// </summary>
    private PriroTec.Conductor.Dispatch.Pat.ILaneTreeStore _laneTrees;

    /// <summary>
    /// The local-state store holding the host's open turns and the worktree-use registry.
    /// </summary>
    private ITurnLedger _ledger;

    /// <summary>
    /// Supplies each takeable lane's local transcript truth.
    /// </summary>
    private TurnSessionHost _host;

    /// <summary>
    /// Supplies each lane tree's most recent build and the build state each row reports.
    /// </summary>
    private PriroTec.Conductor.Dispatch.Builds.BuildService _builds;

    /// <summary>
    /// Git truth for each locked lane's checkout.
    /// </summary>
    private WorktreeProvisioner _worktrees;

    /// <summary>
    /// Supplies `now`, the single instant each row's age comes from.
    /// </summary>
    private System.TimeProvider _clock;

    public LaneOccupancyReader(ILaneSeatStore laneSeats, PriroTec.Conductor.Dispatch.Pat.ILaneTreeStore laneTrees, ITurnLedger ledger, TurnSessionHost host, PriroTec.Conductor.Dispatch.Builds.BuildService builds, WorktreeProvisioner worktrees, System.TimeProvider clock)
    {
        _laneSeats = laneSeats;
        _laneTrees = laneTrees;
        _ledger = ledger;
        _host = host;
        _builds = builds;
        _worktrees = worktrees;
        _clock = clock;
    }

    public async System.Threading.Tasks.Task<LaneOccupancyReport> ReadAsync(string filter, string project, System.Threading.CancellationToken ct = default)
    {
        var modeToken = LaneOccupancyFilter.Parse(filter);
        // Blank or unmentioned `project` is no scoping, exactly like blank via MCP.
        var slug = string.IsNullOrWhiteSpace(project)
            ? null
            : project.Trim();
        var (roster, peers, roleSkips, latestSession) = await _host.ReadRosterCodedAsync(false, ct, false);
        var warnings = roleSkips.Select<CodedText, string>(w => w.Text).ToList();
        var occupants = TurnLaneOccupancy.Of(roster, _ledger.ListOpen(), warnings.Count == 0);
        var now = _clock.GetUtcNow();
        var rows = LaneOccupancyProjection.Rows(new LaneOccupancyInputs(_laneSeats.Load(), _laneTrees.List(slug), occupants, peers, warnings, _ledger.ListWorktreeUse(), _builds.ListLatestByLaneTree(), ReadJob));
        var filtered = new List<LaneOccupancyRow>();
        foreach (var row in rows.Where((LaneOccupancyRow r) => slug == null || string.Equals(r.Project, slug, System.StringComparison.OrdinalIgnoreCase)).Where((LaneOccupancyRow r) => LaneOccupancyFilter.Matches(modeToken, r, now)))
        {
            if (row.Status == "kilitli")
            {
                var updated = row with { Git = await MeasureGitAsync(row, ct) };
                filtered.Add(updated);
                continue;
            }

            filtered.Add(row);
        }

        return new LaneOccupancyReport(filtered, modeToken, slug, filtered.Count, now, warnings.Count > 0 ? warnings : null, roleSkips.Count > 0 ? roleSkips.Select<CodedText, CodedPart>((CodedText w) => w.Part("warnings", null)).ToList() : null);
    }

    private LaneBuildState ReadJob(string jobId, string source)
    {
        return LaneBuildState.Read(_builds, jobId, source);
    }

    internal async System.Threading.Tasks.Task<LaneGitState> MeasureGitAsync(LaneOccupancyRow row, System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(row.WorktreePath))
        {
            return LaneGitState.Unmeasured(new CodedError("lane.git.absence.no.path", ErrorParams.Of(System.Array.Empty<System.ValueTuple<string, object>>())));
        }

        if (!Directory.Exists(row.WorktreePath))
        {
            return LaneGitState.Unmeasured(new CodedError("lane.git.absence.tree.missing", ErrorParams.Of(new System.ValueTuple<string, object>[] { ("path", row.WorktreePath) })));
        }

        try
        {
            return new LaneGitState((await _worktrees.PendingChangesAsync(row.WorktreePath, ct)).Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Length, null, null);
        }
        catch (System.Exception value) when (value is ConductorException || PriroTec.Conductor.Diagnostics.ExpectedFailures.IsExpected(value))
        {
            // A local unreadable checkout omits only this additive truth.
            return LaneGitState.Unmeasured(new CodedError("lane.git.absence.unreadable", ErrorParams.Of(new System.ValueTuple<string, object>[] { ("error", value.Message) })));
        }
    }
}
