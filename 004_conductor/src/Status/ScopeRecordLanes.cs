/*
 * Works out, for each area card of a scope record matrix, which lane seats cover it. Attach marks
 * the whole matrix as lanes-unmeasured when no seat config is given. Otherwise it keeps only the
 * seats of the matrix's project, sorts them by lane name and passes them to Covering for every
 * area. Covering builds the card's scope list and picks, for each seat, the matching selector with
 * the lowest Specificity value.
 */
namespace PriroTec.Conductor.Status;

using System.Linq;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;

/// <summary>Yuva kuralini kapsama kartlarina takar.</summary>
public static class ScopeRecordLanes
{
    public static ScopeRecordMatrix Attach(
        ScopeRecordMatrix matrix,
        LanesConfig? seats,
        string? failure,
        CodedError? failureCoded = null)
    {
        // A null seat config means the ledger could not be read. A null failure text leaves the
        // parentheses in the reason empty, and code and params stay null when no coded error is
        // passed.
        if (seats is null)
        {
            return matrix with
            {
                LanesUnmeasured = true,
                LanesUnmeasuredReason = "yuva defteri okunamadi (" + failure + "); kapsayan yuvalar OLCULEMEDI",
                // Defterin FS DEGIL dis kapisi (ag/TLS/donma/kilit) yapisal kod+parametreyle tasinir.
                LanesUnmeasuredCode = failureCoded?.Code,
                LanesUnmeasuredParams = failureCoded?.Redacted().Params,
            };
        }

        // The project match ignores case. Sorting here fixes the lane order inside every area,
        // because Covering keeps the order of its input.
        var lanes = seats.Seats
            .Where(s => string.Equals(s.Project, matrix.Project, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Lane, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only the area map changes, and a matrix without one keeps a null map. Each area's Lanes
        // is replaced, not merged.
        return matrix with
        {
            AreaMap = matrix.AreaMap is null ? null : matrix.AreaMap with
            {
                Areas = matrix.AreaMap.Areas
                    .Select(a => a with { Lanes = Covering(a, lanes) })
                    .ToList(),
            },
        };
    }

    // Kapsayan yuvalar: bir yuvanin kurali, kartin alan kimligine ya da gelen
    // besleme alanina esleniyorsa gerceklesmis sayilir.
    public static IReadOnlyList<ScopeRecordLane> Covering(
        ScopeAreaCard area,
        IEnumerable<LaneSeat> lanes)
    {
        // Null Scopes count as empty. The case-insensitive Distinct means a scope named both on
        // the card and in an incoming record is looked up only once.
        var scopes = (area.Scopes ?? Array.Empty<string>())
            .Concat(area.Incoming.Select(r => r.Scope))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each seat gets one candidate per scope, plus a "*" lookup over its scope-less selectors.
        // Nulls are dropped, the lowest Specificity wins, and seats with no match are left out.
        // The boolean passed on is the inverse of IsDisabled.
        return lanes
            .Select(l => (lane: l, selector: scopes
                .Select(s => LaneAreaCoverage.CoveringSelector(l.Areas, area.Key, s))
                .Append(LaneAreaCoverage.CoveringSelector(
                    l.Areas.Where(a => a.Scope is null).ToList(), area.Key, "*"))
                .OfType<LaneAreaSelector>()
                .OrderBy(a => a.Specificity)
                .FirstOrDefault()))
            .Where(x => x.selector is not null)
            .Select(x => new ScopeRecordLane(
                x.lane.Lane,
                x.lane.EffectiveRole,
                !x.lane.IsDisabled,
                LaneAreaVia.Of(x.selector!)))
            .ToList();
    }
}
