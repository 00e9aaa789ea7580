/*
 * Works out how a lane is launched: it picks a target (WSL or Windows) from a seat override or the
 * global default, and returns a LaneLaunch that carries either a bridge command and executable
 * path or a ConductorError. The public Resolve turns the project and lane into a seat name and
 * looks up the seat. The private Resolve then runs its checks in a fixed order: seat ambiguity,
 * path block, empty target, unparsable target, then WSL or Windows resolution, returning early on
 * the first failure. DistinctSetups resolves the default and every seat, then folds duplicates so
 * each distinct setup appears once.
 */
using System;
using System.Collections.Generic;
using PriroTec.AgentCli;
using PriroTec.Conductor.Config;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Runner;

namespace PriroTec.Conductor.Dispatch;

public static class LaneLaunchResolver
{
    /// <summary>
    /// These source values record which layer chose the target and are stored on every LaneLaunch.
    /// </summary>
    public const string OverrideSource = "lane-override";
    public const string DefaultSource = "global-default";
    public const string UnresolvedSource = "unresolved";

    public const string TargetUnsetCode = "lane.launch.target.unset";
    public const string DefaultTargetUnsetCode = "lane.launch.default.unset";
    public const string NoSetupCode = "lane.launch.no.setup";
    public const string PathMigrationFailedCode = "runner.path.migration.failed";

    /// <summary>
    /// The key name only appears in hint and origin text; its value is never read here.
    /// </summary>
    private const string DefaultTargetKey = "runner.target.default";

    /// <summary>
    /// The hints are properties, so the message text is rebuilt on each access.
    /// </summary>
    public static string SeatTargetHint => ConductorMessages.Text("lane.launch.hint#seat.target", ("where", LaneSeatLedger.Home));
    public static string DefaultTargetHint => ConductorMessages.Text("lane.launch.hint#default.target", ("key", DefaultTargetKey));

    public static LaneLaunch Resolve(LaunchDefaults opt, LanesConfig? lanes, string? project, string lane, ClaudeWindowsInstall? windowsInstall = null)
    {
        // A null lane becomes empty. The trimmed name drives the lookup and seat name, but the
        // subject text below uses the untrimmed lane.
        var laneName = (lane ?? string.Empty).Trim();
        // With no lanes config, the match has no seat and no ambiguity, so resolution falls
        // through to the global default.
        var match = lanes?.FindForLaunch(project, laneName) ?? new LaneSeatMatch(null, null);
        // For example, project " web " with lane "api" gives "web/api", and a blank project gives
        // just "api".
        var seatName = string.IsNullOrWhiteSpace(project) ? laneName : project!.Trim() + "/" + laneName;
        return Resolve(opt, lanes, match, seatName, ConductorMessages.Text("lane.launch.subject#lane", ("lane", lane)), windowsInstall);
    }

    private static LaneLaunch Resolve(LaunchDefaults opt, LanesConfig? lanes, LaneSeatMatch match, string seatName, string subject, ClaudeWindowsInstall? windowsInstall)
    {
        // The count and evidence only feed message text.
        var count = lanes?.Count ?? 0;
        var evidence = lanes?.FileEvidence ?? LanesConfig.NotLoadedEvidence;
        var ambiguity = match.Ambiguity;
        // Ambiguity is checked first, so it wins over a path block or any target setting.
        if (!string.IsNullOrEmpty(ambiguity))
        {
            // Failure results still carry WSL, opt.Command and opt.ClaudePath, so callers must
            // check the error rather than the target.
            return new LaneLaunch(
                LaunchTarget.Wsl, opt.Command, opt.ClaudePath, null,
                ConductorError.Rejected("lane.launch.ambiguous.seat", ambiguity + " (" + evidence + ")"),
                UnresolvedSource,
                ConductorMessages.Text("lane.launch.detail#seat.ambiguous", ("ambiguity", ambiguity), ("evidence", evidence)),
                ExeSource: null);
        }

        // The path block does not depend on the seat, so while it is set every lane fails here
        // whatever its target.
        var pathBlock = opt.PathBlock;
        if (pathBlock is not null)
        {
            return new LaneLaunch(
                LaunchTarget.Wsl, opt.Command, opt.ClaudePath, null,
                ConductorError.Rejected(PathMigrationFailedCode, pathBlock + " (" + subject + ")") with { Extensions = ErrorParams.Of(("block", pathBlock), ("subject", subject)) },
                UnresolvedSource,
                ConductorMessages.Text("lane.launch.detail#path.migration.failed", ("block", pathBlock)),
                ExeSource: null);
        }

        var seat = match.Seat;
        var raw = seat?.Target;
        // Empty override falls back to default
        var seatToken = raw is not null && raw.Trim().Length > 0 ? raw.Trim() : null;
        // For example, seat target "  " with default " Windows " gives targetToken "Windows" and
        // falls to the default branch.
        var targetToken = seatToken ?? (opt.Target ?? string.Empty).Trim();
        // seatState tells apart a seat with no target from no seat at all; only the default and
        // none origins use it.
        var seatState = seat is not null
            ? ConductorMessages.Text("lane.launch.origin#part.seat.empty", ("seat", seatName))
            : ConductorMessages.Text("lane.launch.origin#part.seat.missing", ("seat", seatName));
        var ledgerState = ConductorMessages.Text("lane.launch.origin#part.ledger", ("count", count), ("evidence", evidence));

        string source;
        string origin;
        // The source is fixed before the token is parsed, so an invalid override is still reported
        // as lane-override.
        if (seatToken is not null)
        {
            source = OverrideSource;
            origin = ConductorMessages.Text("lane.launch.origin#seat", ("seat", seatName));
        }
        else if (targetToken.Length > 0)
        {
            source = DefaultSource;
            origin = ConductorMessages.Text("lane.launch.origin#default",
                ("key", DefaultTargetKey), ("seatState", seatState), ("ledger", ledgerState));
        }
        else
        {
            source = UnresolvedSource;
            origin = ConductorMessages.Text("lane.launch.origin#none",
                ("seatState", seatState), ("key", DefaultTargetKey), ("ledger", ledgerState));
        }

        // This branch is only reached when source is unresolved: no seat token and an empty
        // default.
        if (targetToken.Length == 0)
        {
            return new LaneLaunch(
                LaunchTarget.Wsl, opt.Command, opt.ClaudePath, null,
                ConductorError.Rejected(TargetUnsetCode,
                    ConductorMessages.Text(TargetUnsetCode,
                        ("seat", seatName),
                        ("subject", subject),
                        ("origin", origin),
                        ("seatHint", SeatTargetHint),
                        ("defaultHint", DefaultTargetHint)))
                with { Extensions = ErrorParams.Of(("seat", seatName), ("subject", subject), ("origin", origin)) },
                source,
                ConductorMessages.Text("lane.launch.detail#target.unset", ("origin", origin)), ExeSource: null);
        }

        // The hint points at whichever layer supplied the bad token: the seat ledger for an
        // override, the default key otherwise.
        if (!TryParseTarget(targetToken, out var target))
        {
            return new LaneLaunch(
                LaunchTarget.Wsl, opt.Command, opt.ClaudePath, null,
                ConductorError.Rejected("lane.launch.target.invalid",
                    ConductorMessages.Text("lane.launch.target.invalid",
                        ("raw", targetToken),
                        ("subject", subject),
                        ("origin", origin),
                        ("hint", seatToken is null ? DefaultTargetHint : SeatTargetHint)))
                with { Extensions = ErrorParams.Of(("raw", targetToken), ("subject", subject), ("origin", origin)) },
                source,
                ConductorMessages.Text("lane.launch.detail#target.invalid", ("raw", targetToken), ("origin", origin)),
                ExeSource: null);
        }

        // WSL takes the executable and its source straight from opt and reports no version.
        if (target == LaunchTarget.Wsl)
        {
            return new LaneLaunch(
                LaunchTarget.Wsl, opt.Command, opt.ClaudePath, null, null, source,
                ConductorMessages.Text("lane.launch.detail#wsl",
                    ("origin", origin), ("bridge", opt.Command), ("exe", opt.ClaudePath), ("exeSource", opt.ClaudePathSource)),
                opt.ClaudePathSource);
        }

        // The injected install, or ClaudeWindowsInstall.Default() when none is given, is resolved
        // together with opt.WindowsClaudePath.
        var windows = ClaudeWindowsPathResolver.Resolve(windowsInstall ?? ClaudeWindowsInstall.Default(), opt.WindowsClaudePath);
        if (!windows.Resolved)
        {
            // This failure keeps target Windows with an empty ClaudePath, and uses an Instrument
            // error instead of Rejected.
            return new LaneLaunch(
                LaunchTarget.Windows, opt.Command, string.Empty, null,
                ConductorError.Instrument("lane.launch.windows.unresolved", windows.Failure + " (" + subject + ")")
                    with { Extensions = ErrorParams.Of(("failure", windows.Failure), ("subject", subject)) },
                source,
                ConductorMessages.Text("lane.launch.detail#windows.unresolved", ("origin", origin)), ExeSource: null);
        }
        // Only a resolved Windows launch sets a version.
        return new LaneLaunch(
            LaunchTarget.Windows, opt.Command, windows.ExePath, windows.Version, null, source,
            ConductorMessages.Text("lane.launch.detail#windows",
                ("origin", origin), ("exe", windows.ExePath), ("exeOrigin", windows.Origin)),
            windows.Source);
    }

    /// <summary>
    /// The default setup comes first, then seats in config order. Deduplication keeps the first
    /// occurrence of each key.
    /// </summary>
    public static IReadOnlyList<LaneLaunch> DistinctSetups(LaunchDefaults opt, LanesConfig? lanes, ClaudeWindowsInstall? windowsInstall = null)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outList = new List<LaneLaunch>();
        var setups = new List<LaneLaunch>();
        // The default setup is resolved as a lane with an empty name and no project, and only when
        // a default target is set.
        if (!string.IsNullOrWhiteSpace(opt.Target))
        {
            setups.Add(Resolve(opt, lanes, project: null, lane: string.Empty, windowsInstall: windowsInstall));
        }
        foreach (var seat in lanes?.Seats ?? [])
        {
            setups.Add(Resolve(opt, lanes, seat.Project, seat.Lane, windowsInstall: windowsInstall));
        }
        foreach (var setup in setups)
        {
            // Keys compare case-insensitively. Successes collapse on target, bridge and path, and
            // failures on their error. For example, two seats both set to "wsl" with the same
            // command and path yield one entry.
            var key = setup.Ok ? $"{setup.Target}|{setup.BridgeCommand}|{setup.ClaudePath}" : $"FAIL|{setup.Failure}";
            if (seen.Add(key))
            {
                outList.Add(setup);
            }
        }
        // The list can only be empty when there is no default target and no seats.
        if (outList.Count == 0)
        {
            outList.Add(new LaneLaunch(
                LaunchTarget.Wsl, opt.Command, opt.ClaudePath, null,
                ConductorError.Rejected(NoSetupCode,
                    ConductorMessages.Text(NoSetupCode,
                        ("key", DefaultTargetKey),
                        ("evidence", lanes?.FileEvidence ?? LanesConfig.NotLoadedEvidence),
                        ("seatHint", SeatTargetHint),
                        ("defaultHint", DefaultTargetHint))),
                UnresolvedSource,
                ConductorMessages.Text("lane.launch.detail#no.setup",
                    ("evidence", lanes?.FileEvidence ?? LanesConfig.NotLoadedEvidence), ("key", DefaultTargetKey)), ExeSource: null));
        }
        return outList;
    }

    private static bool TryParseTarget(string raw, out LaunchTarget target)
    {
        // Matching ignores case but does not trim; callers pass tokens that are already trimmed.
        switch (raw.ToLowerInvariant())
        {
            case "wsl":
                target = LaunchTarget.Wsl;
                return true;
            case "windows":
                target = LaunchTarget.Windows;
                return true;
            default:
                // On failure the out value is set to WSL only to satisfy the out rule; callers
                // rely on the false return.
                target = LaunchTarget.Wsl;
                return false;
        }
    }
}
