/*
 * Builds the machine readiness board. MeasureAsync runs each target check in a fixed order and
 * collects one or more verdicts per target. Each check pairs its verdict with a CodedText fix.
 * Each check turns an exception that ExpectedFailures accepts into an Unmeasured verdict carrying
 * the cause, so one failing check does not stop the others; an exception the filter rejects
 * escapes MeasureAsync. The checks share the injected stores, and the "runner.target.default"
 * machine setting is read by the launch-default, Claude executable and normalizer checks.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Sandbox;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Secrets;
using PriroTec.Conductor.Status;
using Microsoft.Extensions.Options;
using static PriroTec.Conductor.Errors.CodedText;

namespace PriroTec.Conductor.Readiness;

/// <summary>The machine readiness board: one verdict per checkable target.
/// <para>Every check yields a verdict, and none blocks another: a target that cannot be measured reports
/// its own failure as an Unmeasured verdict beside the others.</para></summary>
public sealed class MachineReadiness
{
    /// <summary>
    /// Supplies the local model settings, the profile-sync policy, the sandbox switch, launch
    /// defaults and the MCP base URL read by the checks below.
    /// </summary>
    private readonly IOptions<ConductorOptions> options;
    private readonly ConductorSetup setup;
    private readonly ConductorSettings settings;
    private readonly GatewayProbe gateway;
    private readonly MachineSettingsService machineSettings;
    private readonly IMachineSettingsStore machine;
    private readonly IRunnerPathStore runnerPaths;
    private readonly IProfileSyncVersionReader profileSyncVersion;
    private readonly ILaneSeatStore lanes;
    private readonly IExecutionProfileStore profiles;
    private readonly ClaudeTargetReader claudeTargets;
    /// <summary>
    /// Optional; when null, Normalizer builds a reader for the current user each time it needs the
    /// WSL networking mode.
    /// </summary>
    private readonly IWslNetworkingReader? wslNetworking;

    public const string LocalAddressKey = "makine.local-adres";

    public const string LocalNormalizerKey = "makine.local-normalize";

    /// <summary>
    /// Code on the Warning raised when the retired LM Studio address differs from the active one.
    /// </summary>
    public const string LocalAddressDivergedCode = "local.base.url.diverged";

    /// <summary>
    /// Code on the Broken verdict raised when the normalizer is enabled but no normalizer address
    /// resolved.
    /// </summary>
    public const string NormalizerUnresolvedCode = "local.normalizer.address.unresolved";

    /// <summary>
    /// Code on the Broken verdict raised when a loopback normalizer address is used by a WSL launch
    /// whose networking is not mirrored.
    /// </summary>
    public const string NormalizerWslUnreachableCode = "local.normalizer.wsl.unreachable";

    public MachineReadiness(IOptions<ConductorOptions> options, ConductorSetup setup,
        ConductorSettings settings, GatewayProbe gateway, MachineSettingsService machineSettings,
        IMachineSettingsStore machine, IRunnerPathStore runnerPaths,
        IProfileSyncVersionReader profileSyncVersion, ILaneSeatStore lanes,
        IExecutionProfileStore profiles, ClaudeTargetReader claudeTargets,
        IWslNetworkingReader? wslNetworking = null)
    {
        this.options = options;
        this.setup = setup;
        this.settings = settings;
        this.gateway = gateway;
        this.machineSettings = machineSettings;
        this.machine = machine;
        this.runnerPaths = runnerPaths;
        this.profileSyncVersion = profileSyncVersion;
        this.lanes = lanes;
        this.profiles = profiles;
        this.claudeTargets = claudeTargets;
        this.wslNetworking = wslNetworking;
    }

    /// <summary>One verdict per target, never short-circuited by a sibling: an unmeasurable target carries
    /// its own Unmeasured verdict, so the board always shows what it could judge.</summary>
    public async Task<IReadOnlyList<ReadinessCheck>> MeasureAsync(CancellationToken ct)
    {
        // Verdicts keep the order in which they are added; the last two calls may add zero or
        // several entries each.
        var verdicts = new List<ReadinessCheck>();
        verdicts.Add(Setup());
        // The gateway probe is awaited before the next check starts, so its duration adds to the
        // whole measurement.
        verdicts.Add(await GatewayAsync(ct));
        verdicts.Add(WorktreeRoot());
        verdicts.Add(await ProfileSyncAsync(ct));
        verdicts.Add(LaunchDefault());
        // One verdict per in-use runner target, or a single Unmeasured verdict if the target list
        // itself cannot be read.
        verdicts.AddRange(ClaudeExe());
        // Adds zero, one or two verdicts, depending on whether a retired address exists and the
        // normalizer is enabled.
        verdicts.AddRange(LocalModel());
        return verdicts;
    }

    /// <summary>Validates the model-scoped LM Studio address and the independently
    /// optional runner normalizer.</summary>
    private IReadOnlyList<ReadinessCheck> LocalModel()
    {
        LocalModelValues local;
        // If the local settings cannot be read, one Unmeasured verdict under the address key
        // replaces both the address and the normalizer checks; its code is set only when the cause
        // is a ConductorException.
        try { local = LocalModelSettings.Read(machine, options.Value); }
        catch (Exception cause) when (ExpectedFailures.IsExpected(cause))
        {
            return new[]
            {
                ReadinessCheck.Unmeasured(LocalAddressKey, "makine",
                    null, (cause as ConductorException)?.Code,
                    ConductorMessages.Text("turn.readiness.local#unmeasured",
                        ("error", ConductorException.Describe(cause))),
                    LocalFix("lmstudio.base.url")).WithError(cause)
            };
        }

        // Stays empty when there is no retired address and the normalizer is off, so the local
        // model adds nothing to the board.
        var checks = new List<ReadinessCheck>();
        var retired = local.RetiredBaseUrl;
        if (retired is not null)
        {
            checks.Add(RetiredAddress(local, retired));
        }
        if (local.NormalizerEnabled)
        {
            checks.Add(Normalizer(local));
        }

        return checks;
    }

    /// <summary>Names a retired LM Studio address and whether it diverges from the
    /// active one.</summary>
    private static ReadinessCheck RetiredAddress(
        LocalModelValues local, string retired)
    {
        var fix = LocalFix("lmstudio.base.url");
        // The active address falls back to localized "none" text for the message only; the
        // parameters below keep the raw, possibly null, value.
        var active = local.LmStudioBaseUrl ?? ConductorMessages.Text("turn.readiness.local#part.none");
        // A retired address that matches the active one is reported as Ok, with the key to clean
        // up still named in the fix.
        if (!local.RetiredBaseUrlDiverges)
        {
            return ReadinessCheck.Ok(
                LocalAddressKey,
                "makine",
                null,
                ConductorMessages.Text("turn.readiness.local.address#same",
                    ("key", "lmstudio.base.url"),
                    ("active", active)),
                fix);
        }
        // A divergence is a warning, not an outage.
        return ReadinessCheck.Warning(
            LocalAddressKey,
            "makine",
            null,
            LocalAddressDivergedCode,
            ConductorMessages.Text(
                "turn.readiness.local.address#diverged",
                ("retired", retired),
                ("key", "lmstudio.base.url"),
                ("active", active)),
            fix).WithParams(
                ("retired", retired),
                ("key", "lmstudio.base.url"),
                ("active", local.LmStudioBaseUrl));
    }

    /// <summary>
    /// Judges whether the enabled runner normalizer can be reached, checking WSL networking only
    /// when a loopback address is used by a WSL launch.
    /// </summary>
    private ReadinessCheck Normalizer(LocalModelValues local)
    {
        var fix = LocalFix("local.normalizer.enabled");
        // A missing address is Broken whatever the launch target, because there is nothing to
        // reach.
        if (local.NormalizerBaseUrl is null)
        {
            return ReadinessCheck.Broken(
                LocalNormalizerKey,
                "makine",
                null,
                NormalizerUnresolvedCode,
                ConductorMessages.Text("turn.readiness.local.normalizer#unresolved"),
                fix).WithParams(("key", "local.normalizer.enabled"));
        }

        var address = local.NormalizerBaseUrl;
        try
        {
            var loopback = Uri.TryCreate(address, UriKind.Absolute, out var uri)
                && uri.IsLoopback;
            // True when any in-use runner target is "wsl" in any letter case, for example "WSL".
            var wslLaunch = ClaudeTargetReader.InUse(lanes.Load(),
                    machine.Get("runner.target.default"))
                .Contains("wsl", StringComparer.OrdinalIgnoreCase);
            // Only the loopback-plus-WSL pair needs the networking mode; any other combination is
            // Ok without further reads.
            if (!loopback || !wslLaunch)
            {
                return ReadinessCheck.Ok(
                    LocalNormalizerKey,
                    "makine",
                    null,
                    ConductorMessages.Text("turn.readiness.local.normalizer#ok",
                        ("address", address)),
                    fix);
            }

            var networking = (wslNetworking ?? WslConfigNetworkingReader.ForCurrentUser()).Read();
            // An unread networking mode yields Unmeasured with no code; the failure text is taken
            // as present whenever Measured is false.
            if (!networking.Measured)
            {
                return ReadinessCheck.Unmeasured(
                    LocalNormalizerKey,
                    "makine",
                    null,
                    null,
                    ConductorMessages.Text("turn.readiness.local.normalizer#wsl.unmeasured",
                        ("address", address),
                        ("error", networking.Failure!)),
                    fix);
            }

            // Mirrored networking counts as reachable; any other mode is Broken and names that
            // mode in both the message and the parameters.
            var reachable = networking.IsMirrored;
            return reachable
                ? ReadinessCheck.Ok(
                    LocalNormalizerKey,
                    "makine",
                    null,
                    ConductorMessages.Text("turn.readiness.local.normalizer#ok.mirrored",
                        ("address", address)),
                    fix)
                : ReadinessCheck.Broken(
                    LocalNormalizerKey,
                    "makine",
                    null,
                    NormalizerWslUnreachableCode,
                    ConductorMessages.Text(
                        "turn.readiness.local.normalizer#wsl.unreachable",
                        ("address", address),
                        ("mode", networking.Mode)),
                    fix).WithParams(
                        ("address", address),
                        ("mode", networking.Mode));
        }
        catch (Exception cause) when (ExpectedFailures.IsExpected(cause))
        {
            // Covers failures from loading lanes, reading the machine setting and reading the
            // networking mode.
            return ReadinessCheck.Unmeasured(
                LocalNormalizerKey,
                "makine",
                null,
                (cause as ConductorException)?.Code,
                ConductorMessages.Text("turn.readiness.local#unmeasured",
                    ("error", ConductorException.Describe(cause))),
                fix).WithError(cause);
        }
    }

    /// <summary>
    /// Builds the fix that names the machine settings home and the given key, and also carries the
    /// key as a parameter.
    /// </summary>
    private static CodedText LocalFix(string key) =>
        CodedText.Of("turn.readiness.fix.local.model",
            ConductorMessages.Text("turn.readiness.local#fix",
                ("where", MachineSettingKeys.Home), ("key", key)),
            ("key", key));

    private IReadOnlyList<ReadinessCheck> ClaudeExe()
    {
        // One fix text shared by every Claude executable verdict, including the Unmeasured ones.
        var fix = CodedText.Of("turn.readiness.fix.claude.exe.machine",
            ConductorMessages.Text("turn.readiness.claude.exe#fix.machine"));
        IReadOnlyList<string> targets;
        try
        {
            // A failure here yields a single Unmeasured verdict with no target, since no target
            // names are known.
            targets = ClaudeTargetReader.InUse(lanes.Load(),
                machine.Get("runner.target.default"));
        }
        catch (Exception cause) when (ExpectedFailures.IsExpected(cause))
        {
            return new[]
            {
                ReadinessCheck.Unmeasured(
                    "makine.claude-exe", "makine", null,
                    (cause as ConductorException)?.Code,
                    ConductorMessages.Text("turn.readiness.claude.exe#targets.unmeasured",
                        ("error", ConductorException.Describe(cause))),
                    fix).WithError(cause)
            };
        }

        var verdicts = new List<ReadinessCheck>();
        // Each target is read on its own, so a failure on one becomes that target's Unmeasured
        // verdict and the rest are still measured; an empty list yields no verdicts.
        foreach (var target in targets)
        {
            try
            {
                verdicts.Add(ReadinessChecks.ClaudeExe(claudeTargets.Read(target)));
            }
            catch (Exception cause) when (ExpectedFailures.IsExpected(cause))
            {
                verdicts.Add(
                    ReadinessCheck.Unmeasured("makine.claude-exe", "makine", target,
                        (cause as ConductorException)?.Code,
                        ConductorMessages.Text("turn.readiness.claude.exe#unmeasured",
                            ("error", ConductorException.Describe(cause))),
                        fix).WithError(cause));
            }
        }
        return verdicts;
    }

    private ReadinessCheck Setup()
    {
        var fix = CodedText.Of("turn.readiness.fix.setup",
            ConductorMessages.Text("turn.readiness.setup#fix"));
        try
        {
            // No gaps means Ok; with gaps whose keys are "a" and "b", the message lists "a, b" and
            // the fix text joins each gap as "Where (WriteAt)" with "; ".
            var gaps = setup.Gaps();
            return gaps.Count == 0
                ? ReadinessCheck.Ok("makine.kurulum", "makine", null,
                    ConductorMessages.Text("turn.readiness.setup#ok"), fix)
                : ReadinessCheck.Broken("makine.kurulum", "makine", null,
                    "conductor.setup.incomplete",
                    ConductorMessages.Text("turn.readiness.setup#missing",
                        ("keys", string.Join(", ", gaps.Select(g => g.Key)))),
                    CodedText.Of("turn.readiness.fix.setup.gaps",
                        string.Join("; ", gaps.Select(g => $"{g.Where} ({g.WriteAt})")),
                        ("missing", gaps.Select(g => g.Key).ToArray()),
                        ("writeAt", gaps.Select(g => g.WriteAt).ToArray())))
                        .WithParams(("missing", gaps.Select(g => g.Key).ToArray()),
                            ("surface", "makine.kurulum"));
        }
        catch (Exception cause) when (ExpectedFailures.IsExpected(cause))
        {
            return ReadinessCheck.Unmeasured(
                    "makine.kurulum", "makine", null, (cause as ConductorException)?.Code,
                    ConductorMessages.Text("turn.readiness.setup#unmeasured",
                        ("error", ConductorException.Describe(cause))),
                    fix).WithError(cause);
        }
    }

    private async Task<ReadinessCheck> GatewayAsync(CancellationToken ct)
    {
        var fix = CodedText.Of("turn.readiness.fix.gateway",
            ConductorMessages.Text("turn.readiness.gateway#fix",
                ("where", MachineSettingKeys.Home), ("key", "gateway.api.base"),
                ("home", SecretKeys.GatewayPat.Home),
                ("secret", SecretKeys.GatewayPat.Key)),
            ("key", "gateway.api.base"),
            ("home", SecretKeys.GatewayPat.Home),
            ("secret", SecretKeys.GatewayPat.Key));
        string? baseUrl;
        // A failure to read the base URL is Unmeasured with no code, unlike most other checks,
        // which forward the ConductorException code.
        try { baseUrl = settings.ApiBase(); }
        catch (Exception cause) when (ExpectedFailures.IsExpected(cause))
        {
            return ReadinessCheck.Unmeasured("makine.gateway", "makine", null, null,
                    ConductorMessages.Text("turn.readiness.gateway#root.unmeasured",
                        ("error", ConductorException.Describe(cause))),
                    fix).WithError(cause);
        }
        // An unset base URL is Unmeasured rather than Broken, and no probe is sent.
        if (baseUrl is null)
        {
            return ReadinessCheck.Unmeasured("makine.gateway", "makine", null, null,
                ConductorMessages.Text("turn.readiness.gateway#root.unset"), fix);
        }

        // A coded verdict carries the probe's parameters.
        var verdict = await gateway.ProbeAsync(baseUrl, ct);
        // Ok maps to Ok, Timeout to Unmeasured with the probe timeout in whole seconds (for
        // example 10.0 becomes "10"), and every other class to Broken.
        var built = verdict.Class switch
        {
            GatewayResponseClass.Ok => ReadinessCheck.Ok(
                "makine.gateway", "makine", null, $"{baseUrl}: {verdict.Message}", fix),
            GatewayResponseClass.Timeout => ReadinessCheck.Unmeasured(
                "makine.gateway", "makine", null, verdict.Code,
                ConductorMessages.Text("turn.readiness.gateway#timeout",
                    ("base", baseUrl), ("message", verdict.Message!),
                    ("seconds", GatewayProbe.Timeout.TotalSeconds.ToString("0"))), fix),
            _ => ReadinessCheck.Broken(
                "makine.gateway", "makine", null, verdict.Code, $"{baseUrl}: {verdict.Message}", fix)
        };
        // When the built verdict has a code, the probe's parameters replace its Params; otherwise
        // the verdict is returned unchanged.
        return built.Code is null ? built : built with { Params = verdict.Params };
    }

    private ReadinessCheck WorktreeRoot()
    {
        var fix = CodedText.Of("turn.readiness.fix.worktree.root",
            ConductorMessages.Text("turn.readiness.worktree.root#fix",
                ("where", MachineSettingKeys.Home), ("key", "worktree.root")),
            ("key", "worktree.root"));
        try
        {
            // An unset root is Broken and uses the same "conductor.setup.incomplete" code as the
            // setup check, with the missing key listed.
            var resolved = settings.Resolve("worktree.root");
            if (resolved.Value is null)
            {
                return ReadinessCheck.Broken("makine.worktree-root",
                        "makine", null, "conductor.setup.incomplete", ConductorMessages.Text("turn.readiness.worktree.root#unset"), fix)
                    .WithParams(("missing", new[] { "worktree.root" }),
                        ("surface", "makine.worktree-root"));
            }
            // Throws when the root cannot be used; a Rejected ConductorException is caught first
            // below so that it becomes Broken and not Unmeasured.
            machineSettings.RequireUsableRoot(resolved.Value);
            return ReadinessCheck.Ok("makine.worktree-root", "makine", null,
                ConductorMessages.Text("turn.readiness.worktree.root#ok",
                    ("root", resolved.Value), ("source", resolved.SourceName)),
                fix);
        }
        catch (ConductorException rejected)
            when (rejected.Kind == ConductorErrorKind.Rejected)
        {
            // A path that cannot be used here is a broken target, not a
            // measurement that failed.
            return ReadinessCheck.Broken("makine.worktree-root",
                "makine", null, rejected.Code, rejected.Message, fix)
                .WithError(rejected);
        }
        catch (Exception cause) when (ExpectedFailures.IsExpected(cause))
        {
            return ReadinessCheck.Unmeasured("makine.worktree-root", "makine", null,
                    (cause as ConductorException)?.Code,
                    ConductorMessages.Text("turn.readiness.worktree.root#unmeasured",
                        ("error", ConductorException.Describe(cause))),
                    fix).WithError(cause);
        }
    }

    /// <summary>The profile-sync plugin must be at least the version the policy declares.
    /// An unproven reading is Unmeasured, never folded into Ok or Broken.</summary>
    private async Task<ReadinessCheck> ProfileSyncAsync(CancellationToken ct)
    {
        // The update command is placed both in the fix text and in its parameters.
        var updateCommand = ProfileSyncUpdater.UpdateCommandOf(options.Value.ProfileSync);
        var fix = CodedText.Of("turn.readiness.fix.profile.sync",
            ConductorMessages.Text("turn.readiness.profile.sync#fix",
                ("command", updateCommand)),
            ("command", updateCommand));
        try
        {
            // Derives whether the sandbox is active from lanes, launch defaults, the profile
            // snapshot and the sandbox switch; only the Sandbox.Active flag is kept.
            var modelActive = StatusConditions.Derive(lanes.Load(),
                LaunchDefaults.Of(options.Value, machine, runnerPaths),
                profiles.Snapshot(), new StatusTrigger(false, "hazirlik olcumu build planini okumaz"),
                SandboxSwitch.Of(machine, options.Value), null).Sandbox.Active;
            var versionReading = await profileSyncVersion.ReadAsync(ct);
            // Apart from the sandbox flag and whether a non-blank MCP base URL is configured,
            // every flag passed here is a fixed literal.
            var versionEvaluation = ProfileSyncRunner.EvaluateVersion(
                versionReading,
                modelActive,
                false,
                false,
                !string.IsNullOrWhiteSpace(options.Value.McpBaseUrl),
                true,
                false,
                false);
            // An unproven version reading is Unmeasured, with its evidence or an empty string as
            // the reason.
            if (!versionEvaluation.Measured)
            {
                return ReadinessCheck.Unmeasured(
                    "makine.profile-sync",
                    "makine",
                    null,
                    null,
                    ConductorMessages.Text("turn.readiness.profile.sync#unmeasured",
                        ("reason", versionEvaluation.Reading.Evidence ?? "")),
                    fix);
            }
            // For example, "1.4.0 >= 1.2.0 (evidence)" when satisfied; the Broken text appends
            // Reason directly after the minimum, with no separator.
            return versionEvaluation.Satisfied
                ? ReadinessCheck.Ok("makine.profile-sync", "makine", null,
                    $"{versionEvaluation.Reading.Version} >= {versionEvaluation.Minimum} ({versionEvaluation.Reading.Evidence})", fix)
                : ReadinessCheck.Broken("makine.profile-sync", "makine", null, null,
                    $"{versionEvaluation.Reading.Version} < minimum {versionEvaluation.Minimum}{versionEvaluation.Reason}", fix);
        }
        catch (Exception cause) when (ExpectedFailures.IsExpected(cause, ct))
        {
            // Only this check passes the cancellation token to ExpectedFailures, so the filter can
            // take cancellation into account when deciding whether the failure is expected.
            return ReadinessCheck.Unmeasured("makine.profile-sync", "makine", null,
                    (cause as ConductorException)?.Code,
                    ConductorMessages.Text("turn.readiness.profile.sync#unmeasured",
                        ("reason", ConductorException.Describe(cause))),
                    fix).WithError(cause);
        }
    }

    /// <summary>The launch contract's machine-settable input: an unset default is a
    /// Warning verdict whose fix is the settable key.</summary>
    private ReadinessCheck LaunchDefault()
    {
        // The fix text is the default-target hint followed by the allowed values "(wsl |
        // windows)".
        var fix = CodedText.Of("turn.readiness.fix.launch.default",
            $"{LaneLaunchResolver.DefaultTargetHint} (wsl | windows)",
            ("key", "runner.target.default"));
        try
        {
            var value = machine.Get("runner.target.default");
            // Null or empty is only a Warning; a whitespace-only value counts as set and is
            // reported as Ok.
            return value is null || value.Length == 0
                ? ReadinessCheck.Warning("makine.launch-varsayilan", "makine", null,
                     "lane.launch.default.unset",
                    ConductorMessages.Text("turn.readiness.launch.default#unset"), fix)
                        .WithParams(("key", "runner.target.default"))
                : ReadinessCheck.Ok("makine.launch-varsayilan", "makine", null,
                    ConductorMessages.Text("turn.readiness.launch.default#ok",
                        ("target", value)), fix);
        }
        catch (Exception cause) when (ExpectedFailures.IsExpected(cause))
        {
            // A failure to read the setting is Unmeasured, carrying the ConductorException code
            // when there is one.
            return ReadinessCheck.Unmeasured("makine.launch-varsayilan", "makine", null,
                    (cause as ConductorException)?.Code,
                    ConductorMessages.Text("turn.readiness.launch.default#unmeasured",
                        ("error", ConductorException.Describe(cause))),
                    fix).WithError(cause);
        }
    }
}
