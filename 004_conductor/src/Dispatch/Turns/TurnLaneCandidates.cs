using PriroTec.Conductor.Readiness;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The candidate half of the draft: the home lookup, per-seat area fit and
/// coverage, and current claim reads — one measurement set under one home read.
/// </summary>
public static class TurnLaneCandidates
{
    public static async Task<TurnLaneSelectionInput> MeasureAsync(
        string project,
        string? role,
        string? intent,
        PhaseCodeArea? area,
        IEnumerable<LaneSeat> seats,
        Func<string, string, Task<PhaseAreaHome>> home,
        Func<LaneSeat, (bool Claimed, DateTimeOffset? ClaimedAt)> usage,
        IReadOnlyList<string> producerLanes,
        Func<Task<ProjectAppKeys>>? appKeys = null,
        string? kind = null)
    {
        var areaHome = area is { HasApp: true, HasScope: true }
            ? await ReadinessChecks.ReadHomeAsync(area, home)
            : PhaseAreaHome.None;
        var coverageHome = areaHome.Home
            ?? (area?.HasApp is true ? area.App.Trim() : null);

        var candidates = new List<TurnLaneCandidate>();
        foreach (var s in seats.Where(s =>
            string.Equals(s.Project, project, StringComparison.OrdinalIgnoreCase)))
        {
            var fit = await ReadinessChecks.FitAreaAsync(s.Areas, area, home);
            LaneAreaSelector? coverage = fit.Kind == LaneAreaFitKind.Covered
                ? LaneAreaCoverage.CoveringSelector(s.Areas, coverageHome, area!.Scope)
                : null;
            var (claimed, claimedAt) = usage(s);
            candidates.Add(new TurnLaneCandidate(s, fit, coverage, claimed, claimedAt));
        }

        var input = new TurnLaneSelectionInput(
            project, role, intent, area, coverageHome,
            candidates, producerLanes, areaHome.Failure, Kind: kind);
        // The app keys are read only for an unowned input, and only when a
        // reader for them was given.
        return input.IsUnowned && appKeys is not null
            ? input with { AppKeys = await appKeys() }
            : input;
    }
}
