/*
 * Merges planned ledger entries and the live roster into one list of lane occupants, then filters
 * that list by worktree or finds lanes held by more than one occupant. Of adds each ledger entry
 * first, paired with the roster view whose Id equals its TurnId, then adds every live roster host
 * that no entry matched. In and ConflictsCoded only read the list that Of returns, and Conflicts
 * keeps just the text of each conflict.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

/// <summary>每活动 turn 对 turn lane 的占用情况。
/// 这层只读 roster 与 ledger，不会写 ledger，也不会去杀、淘汰或顶替任何 host。</summary>
public static class TurnLaneOccupancy
{
    /// <summary>把 roster（真 host）与 ledger（计划中的）并成一份占用清单。worktree 缺省回落到 roster 的 cwd。</summary>
    /// <remarks>
    /// roster 上 host 仍活着、却没有被任何 ledger 条目认领的 turn 也算作占用。</remarks>
    public static IReadOnlyList<TurnLaneOccupant> Of(
        IReadOnlyList<TurnView> roster,
        IReadOnlyList<TurnLedgerEntry> open,
        bool rosterMeasured)
    {
        var occupants = new List<TurnLaneOccupant>();
        // Holds the roster ids already matched by a ledger entry, so the second loop does not add
        // the same turn twice.
        var claimed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in open)
        {
            var name = entry.TurnId;
            // An entry without a TurnId never matches a view; if ids repeat in the roster, the
            // first match is used.
            var view = name is null
                ? null
                : roster.FirstOrDefault(v => string.Equals(v.Id, name, StringComparison.Ordinal));

            if (view is not null) claimed.Add(view.Id);

            // The entry's own path wins, then the view's Cwd, then an empty string, which conflict
            // detection skips.
            var worktree = !string.IsNullOrWhiteSpace(entry.WorktreePath) ? entry.WorktreePath : view?.Cwd ?? "";
            var hostSignal = HostOf(entry, view, rosterMeasured);
            var host = TurnLaneHost.Text(hostSignal);
            occupants.Add(new TurnLaneOccupant(worktree, entry.DispatchId, host, ConductorMessages.Text("turn.lane.occupant#ledger", ("dispatchId", entry.DispatchId), ("address", entry.Address()), ("birth", entry.BirthOutcome), ("host", host), ("worktree", worktree)), entry, view, hostSignal));
        }

        // Roster views whose host is dead and that no entry matched are left out entirely.
        foreach (var view in roster.Where(v => v.HostAlive && !claimed.Contains(v.Id)))
            occupants.Add(new TurnLaneOccupant(
                view.Cwd,
                view.Id,
                TurnLaneHost.Alive,
                ConductorMessages.Text("turn.lane.occupant#roster", ("id", view.Id), ("standing", view.Standing), ("host", TurnLaneHost.Alive), ("cwd", view.Cwd)),
                null,
                view,
                "turn.lane.host.alive"));

        return occupants;
    }

    /// <summary>挑出所有占用 <paramref name="worktreePath"/> 这个 lane 的活动 turn。</summary>
    public static IReadOnlyList<TurnLaneOccupant> In(IReadOnlyList<TurnLaneOccupant> occupants, string worktreePath)
        => occupants.Where(o => TurnWorktreeKey.Same(o.Worktree, worktreePath)).ToList();

    /// <summary>找出同一条 lane 上不止一个活动 turn（共享顺序 lane）的分组。
    /// 每条返回说明里标明全部 holder 与它们的 host，便于操作员就地判断谁该先收。
    /// 空 worktree（无法确定落点）跳过 —— 共享空白会把所有残废 turn 误判成冲突。</summary>
    public static IReadOnlyList<string> Conflicts(IReadOnlyList<TurnLaneOccupant> occupants)
        => ConflictsCoded(occupants).Select(c => c.Text).ToList();

    /// <summary>与 <see cref="Conflicts"/> 同源，但把 turn.lane.conflict 的 code 与
    /// details 一次产出。</summary>
    public static IReadOnlyList<CodedText> ConflictsCoded(IReadOnlyList<TurnLaneOccupant> occupants)
        => occupants
            .Select(o => (Occupant: o, Key: TurnWorktreeKey.Normalize(o.Worktree)))
            .Where(o => o.Key.Length > 0)
            .GroupBy(o => o.Key, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Each group here has a non-empty normalized key shared by two or more occupants,
                // matched case-insensitively, so "A" and "a" form one lane with count 2.
                const string code = "turn.lane.conflict";
                var text = ConductorMessages.Text("turn.lane.conflict",
                    ("key", g.Key),
                    ("count", g.Count()),
                    ("holders", string.Join(", ", g.Select(o => o.Occupant.Id + "/" + o.Occupant.Host))));
                // The holders and hosts arrays are built in the same order, so equal indexes
                // describe the same occupant; a null HostCode becomes an empty string.
                return CodedText.Of(code, text, ("key", g.Key), ("count", g.Count()),
                    ("holders", g.Select(o => o.Occupant.Id).ToArray()),
                    ("hosts", g.Select(o => o.Occupant.HostCode ?? "").ToArray()));
            })
            .ToList();

    /// <summary>
    /// "awaiting-build" takes precedence even when a view exists; with no view, a missing TurnId
    /// gives unborn, otherwise rosterMeasured picks not-in-roster over unmeasured.
    /// </summary>
    private static string HostOf(TurnLedgerEntry entry, TurnView? view, bool rosterMeasured) =>
        entry.BirthOutcome == "awaiting-build"
            ? "turn.lane.host.awaiting.build"
            : view is null
                ? entry.TurnId is null
                    ? "turn.lane.host.unborn"
                    : rosterMeasured
                        ? "turn.lane.host.not.in.roster"
                        : "turn.lane.host.unmeasured"
                : view.HostAlive ? "turn.lane.host.alive" : "turn.lane.host.dead";
}
