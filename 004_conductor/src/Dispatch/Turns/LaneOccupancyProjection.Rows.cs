/*
 * Builds the lane occupancy table from trees, occupants, uses, lane build jobs and seats, all
 * matched on the normalized worktree key from SqliteLaneTreeStore.Key. Registered trees give the
 * first rows. Next come occupant groups whose key no tree claimed but which carry a ledger entry,
 * then seats that have no row for their project and lane. Each row takes its status, holders,
 * build job, last use and lock from its occupants, and the first holder decides status and lock.
 * The result is sorted by project, lane and key.
 */
using System.Linq;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Ⓗ7 — Yol anahtarı üzerinden satırlar.</summary>
public static class LaneOccupancyProjection
{
    /// <summary>Durum / holder / kilit satırları.</summary>
    public static IReadOnlyList<LaneOccupancyRow> Rows(LaneOccupancyInputs inputs)
    {
        // Occupants with an empty key are dropped and never reach a row; within a key the input
        // order is kept, and that order decides the first holder.
        Dictionary<string, List<TurnLaneOccupant>> byPath = inputs.Occupants
            .Select(o => (o, key: SqliteLaneTreeStore.Key(o.Worktree)))
            .Where(o => o.key.Length > 0)
            .GroupBy(o => o.key, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.Select(o => o.o).ToList(),
                StringComparer.Ordinal);
        // Several uses of one path collapse to the latest LastAt; empty keys are grouped too, but
        // Row never looks them up.
        Dictionary<string, DateTimeOffset> usesByPath = inputs.Uses
            .GroupBy(u => SqliteLaneTreeStore.Key(u.WorktreePath), StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.Max(u => u.LastAt),
                StringComparer.Ordinal);
        // The most recently requested job per path becomes the lane build fallback; when
        // RequestedAt ties, MaxBy keeps the first.
        Dictionary<string, string> buildByPath = inputs.LaneJobs
            .GroupBy(j => SqliteLaneTreeStore.Key(j.LaneTreePath), StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => g.MaxBy(j => j.RequestedAt)!.JobId,
                StringComparer.Ordinal);

        List<LaneOccupancyRow> rows = [];
        HashSet<string> seenKeys = new(StringComparer.Ordinal);
        foreach (LaneTree tree in inputs.Trees)
        {
            string key = SqliteLaneTreeStore.Key(tree.WorktreePath);
            // Trees with an empty key are skipped, and a later tree with a key already seen is
            // ignored, so the first tree wins.
            if (key.Length == 0 || !seenKeys.Add(key))
                continue;
            LaneSeat? seat = inputs.Seats.Find(tree.Project, tree.Lane);
            rows.Add(Row(inputs, key,
                tree.WorktreePath, tree.Project, tree.App, tree.Module, tree.Lane, seat, tree.PreparedAt,
                null,
                byPath.GetValueOrDefault(key) ?? [],
                usesByPath, buildByPath));
        }

        // Ⓗ7a — ağacı kayıtlı olmayan, defter kaydı taşıyan holder'lar da satır alır.
        foreach ((string key, List<TurnLaneOccupant> members) in byPath.Where(h => !seenKeys.Contains(h.Key)))
        {
            // Groups where no occupant has a ledger entry get no row, since project and lane come
            // only from that entry.
            TurnLedgerEntry? entry = members.FirstOrDefault(o => o.Entry is not null)?.Entry;
            if (entry is null)
                continue;
            seenKeys.Add(key);
            rows.Add(Row(inputs, key, entry.WorktreePath, entry.Project, null, null, entry.Lane,
                inputs.Seats.Find(entry.Project, entry.Lane),
                preparedAt: null,
                treeAbsenceCode: "lane.tree.absence.not.recorded", members,
                usesByPath, buildByPath));
        }
        // Ⓗ7a — lane dizisinde olup ağacı henüz kurulmamış seat'ler de satır alır.
        foreach (LaneSeat seat in inputs.Seats.Seats.Where(s =>
                     !rows.Any(r => string.Equals(r.Project, s.Project, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(r.Lane, s.Lane, StringComparison.OrdinalIgnoreCase))))
            rows.Add(Row(inputs, "", null, seat.Project, null, null, seat.Lane, seat, preparedAt: null,
                treeAbsenceCode: "lane.tree.absence.not.prepared",
                [], usesByPath, buildByPath));

        // A null project or lane sorts as an empty string, and the ordinal key breaks the
        // remaining ties.
        return rows.OrderBy(r => r.Project ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Lane ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Key, StringComparer.Ordinal)
            .ToList();
    }

    private static LaneOccupancyRow Row(LaneOccupancyInputs inputs,
        string key, string? worktreePath, string? project, string? app, string? module,
        string lane, LaneSeat? seat, DateTimeOffset? preparedAt, string? treeAbsenceCode,
        IReadOnlyList<TurnLaneOccupant> occupants,
        IReadOnlyDictionary<string, DateTimeOffset> uses,
        IReadOnlyDictionary<string, string> laneJobs)
    {
        List<LaneHolder> holders = occupants.Select(o => Holder(o, inputs.Peers, inputs.RosterWarnings)).ToList();
        // A row with no occupants is 'bos'; otherwise the first holder's status stands for the
        // whole row, even when later holders differ.
        string status = holders.Count == 0 ? "bos" : holders[0].Status;
        // A build job recorded on an occupant's ledger entry wins and is read with source 'tur'.
        // Only without one does the row fall back to the latest lane job for its key, read as
        // 'hat'. Seat-only rows have an empty key and so get no lane job.
        string? buildJobId = occupants.Select(o => o.Entry?.BuildJobId).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
        LaneBuildState? build = buildJobId is not null
            ? inputs.ReadJob(buildJobId, "tur")
            : key.Length > 0 && laneJobs.TryGetValue(key, out string? laneJobId)
                ? inputs.ReadJob(laneJobId, "hat") : null;
        // The path falls back to the first occupant's worktree, which stays null for seat-only
        // rows. A lock is built only when the row status is 'kilitli', which StatusOf gives to
        // every host other than AwaitingBuild, Alive and Unmeasured.
        return new LaneOccupancyRow(key, worktreePath ?? occupants.FirstOrDefault()?.Worktree,
            project, app, module, lane,
            seat is not null, seat?.Enabled,
            preparedAt, status, holders, build,
            key.Length > 0 && uses.TryGetValue(key, out DateTimeOffset last) ? last : null,
            status == "kilitli" ? Lock(holders[0]) : null,
            null, treeAbsenceCode);
    }

    private static LaneHolder Holder(TurnLaneOccupant occupant, IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings)
    {
        string status = StatusOf(occupant);
        TurnLedgerEntry? entry = occupant.Entry;
        // Occupants without a ledger entry keep only host, view id, name and standing; the task,
        // session, intent and coordinator fields stay null.
        return entry is null
            ? new LaneHolder(occupant.Id, status, occupant.Host, null,
                occupant.View?.Id, occupant.View?.Name, null, null, null, null,
                null, occupant.View?.Standing, null, null, null, occupant.HostCode)
            : new LaneHolder(occupant.Id, status, occupant.Host, entry.DispatchId, entry.TurnId,
                entry.SessionName, entry.Project, entry.RefOrNumber(), entry.TaskNumber, entry.PhaseNumber,
                entry.Intent, occupant.View?.Standing, entry.BirthOutcome, entry.CreatedAt,
                Coordinator(entry, peers, rosterWarnings),
                occupant.HostCode);
    }

    /// <summary>Holder durumu.</summary>
    public static string StatusOf(TurnLaneOccupant occupant) => occupant.Host switch
    {
        var host when host == TurnLaneHost.AwaitingBuild => "build-bekliyor",
        // Ⓘ9 — koordinatör bekleyen worker ayrı durumla okunur.
        var host when host == TurnLaneHost.Alive => occupant.View?.Standing == "awaiting-coordinator"
            ? "koordinator-bekliyor" : "calisiyor",
        var host when host == TurnLaneHost.Unmeasured => "olculemedi",
        _ => "kilitli",
    };

    private static LaneCoordinator Coordinator(TurnLedgerEntry entry, IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings)
    {
        // A blank coordinator address skips measurement and yields the no-address absence with
        // null liveness.
        if (string.IsNullOrWhiteSpace(entry.CoordinatorAddress))
            return new LaneCoordinator(null, null, null, "lane.coordinator.absence.no.address");
        CoordinatorReading reading = TurnCoordinatorGate.MeasureCoordinator(
            entry.CoordinatorAddress, entry.CoordinatorSessionId, peers, rosterWarnings);
        return new LaneCoordinator(entry.CoordinatorAddress, reading.Liveness, reading.CurrentName, null);
    }

    /// <summary>Kilit cevabı tokenı (Ⓗ7 §2). Serbest bırakan = bu satırın
    /// holder'ı.</summary>
    private static LaneLock? Lock(LaneHolder holder)
    {
        string? liveness = holder.Coordinator?.Liveness;
        // Both live readings count as the owner being alive, including the one where the session
        // name changed.
        bool ownerAlive = liveness is "canli" or "canli-ad-degisti";
        string? owner = holder.Coordinator?.CurrentName ?? holder.Coordinator?.Address;
        // Null liveness, as for a holder without a ledger entry, and any value not listed both
        // fall to the no-address token.
        CodedError token = liveness switch
        {
            "canli" or "canli-ad-degisti" => new CodedError("lane.lock.released.by.owner",
                ErrorParams.Of(("owner", owner))),
            "olculemedi" => new CodedError("lane.lock.released.by.owner.unmeasured",
                ErrorParams.Of(("owner", owner))),
            "defterde-yok" => new CodedError("lane.lock.released.by.any.owner.absent",
                ErrorParams.Of(("owner", owner))),
            _ => new CodedError("lane.lock.released.by.any.no.address",
                ErrorParams.Of()),
        };
        bool dead = holder.Host == TurnLaneHost.Dead;
        // Only Dead and NotInRoster hosts can be closed, and only a Dead one whose owner is alive
        // can be revived. For example, Host Dead with liveness 'canli-ad-degisti' gives Closable
        // and Revivable true, with owner set to CurrentName, or to the address when CurrentName is
        // null.
        bool releasable = dead || holder.Host == TurnLaneHost.NotInRoster;
        return new LaneLock(holder.Host,
            $"close_turn({holder.Id})",
            Closable: releasable,
            Revivable: dead && ownerAlive,
            ReasonCode: holder.HostCode,
            ReleasedByCode: token.Code,
            ReleasedByParams: token.Params);
    }
}
