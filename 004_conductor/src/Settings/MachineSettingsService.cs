using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// Validated, validate-then-commit writes to the machine setting store.
/// Every write lands here first: the key and value pass <see cref="MachineSettingKeys.Validate"/>,
/// the gateway base is probed, and a Worktree Root must be usable and may not change while a
/// turn is open. The retired <c>claude.path.*</c> keys are REJECTED here; device binary paths
/// live in the runner path store.
/// </summary>
public sealed class MachineSettingsService
{
    private readonly IMachineSettingsStore machine;
    private readonly ConductorSettings settings;
    private readonly GatewayProbe probe;
    private readonly ITurnLedger ledger;
    private readonly IRunnerPathStore runnerPaths;
    private readonly string selfRoot;

    public MachineSettingsService(IMachineSettingsStore machine, ConductorSettings settings,
        GatewayProbe probe, ITurnLedger ledger, IRunnerPathStore runnerPaths,
        string? conductorRoot = null)
    {
        this.machine = machine;
        this.settings = settings;
        this.probe = probe;
        this.ledger = ledger;
        this.runnerPaths = runnerPaths;
        selfRoot = Path.GetFullPath(conductorRoot ?? AppContext.BaseDirectory);
    }

    public async Task<MachineSettingWriteResult> SetAsync(string key, string raw, CancellationToken ct)
    {
        var value = MachineSettingKeys.Validate(key, raw);
        GatewayResponseVerdict? verdict = null;
        if (string.Equals(key, MachineSettingKeys.GatewayApiBase, StringComparison.OrdinalIgnoreCase))
        {
            var probed = await probe.ProbeAsync(value, ct);
            if (!probed.Accepts)
                throw ConductorException.Rejected(probed.Code, $"'{value}' kaydedilmedi: {probed.Message}", null, probed.Params);
            verdict = probed.Warns ? probed : null;
        }
        else if (string.Equals(key, MachineSettingKeys.WorktreeRoot, StringComparison.OrdinalIgnoreCase))
        {
            // An unusable root (missing, overlapping the conductor's own tree, or not
            // writable) rejects with a structured code instead of being persisted; re-homing under
            // an open turn is a conflict.
            RequireUsableRoot(value);
            RequireNoOpenTurn("degistirilemez");
        }
        machine.Set(key, value);
        var migration = string.Equals(key, MachineSettingKeys.RunnerTargetDefault, StringComparison.OrdinalIgnoreCase)
            ? runnerPaths.RetryFailedMigration() : null;
        return new MachineSettingWriteResult(key, value, settings.Resolve(key), verdict, migration);
    }

    /// <summary>A Worktree Root must exist, must not overlap the conductor's own root (reset/create
    /// sweeps could otherwise delete or recreate the serving tree), and must be writable.</summary>
    internal void RequireUsableRoot(string root)
    {
        if (!Directory.Exists(root))
            throw ConductorException.Rejected("worktree.root.not.found",
                ConductorMessages.Text("settings.worktree.root.not.found", ("root", root)));
        if (RepoPaths.Overlaps(root, selfRoot))
            throw ConductorException.Rejected("worktree.root.conflict",
                ConductorMessages.Text("settings.worktree.root.conflict", ("root", root), ("selfRoot", selfRoot)),
                null, ErrorParams.Of(("root", root), ("selfRoot", selfRoot)));
        var probe = Path.Combine(root, $".conductor-write-probe-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw NotWritable(root, ex);
        }
    }

    internal static ConductorException NotWritable(string root, Exception ex)
        => ConductorException.Rejected("worktree.root.not.writable",
            ConductorMessages.Text("settings.worktree.root.not.writable", ("root", root), ("error", ex.Message)),
            null, ErrorParams.Of(("root", root), ("error", ex.Message)));

    /// <summary>A Worktree Root change mid-turn would split a turn's feature worktree and digest
    /// half a turn; refuse with the open turn count and a few session names.</summary>
    private void RequireNoOpenTurn(string verb)
    {
        var open = ledger.ListOpen();
        if (open.Count == 0) return;
        throw ConductorException.Conflict("worktree.root.turn.open",
            $"Worktree Root acik tur varken {verb}: {open.Count} acik tur ({string.Join(", ", open.Take(5).Select(t => t.SessionName))}{(open.Count > 5 ? ", ..." : "")}). Turlari kapatin (close_turn), sonra tekrar deneyin.",
            null, ErrorParams.Of(("count", open.Count), ("sessions", open.Select(t => t.SessionName).ToArray())));
    }

    public ResolvedSetting Delete(string key)
    {
        if (string.Equals(key, MachineSettingKeys.WorktreeRoot, StringComparison.OrdinalIgnoreCase))
            RequireNoOpenTurn("silinemez");
        if (!machine.Delete(key))
            throw ConductorException.NotFound("machine.setting.not.found", $"'{key}' yazilmamis.", null, null);
        return settings.Resolve(key);
    }
}
