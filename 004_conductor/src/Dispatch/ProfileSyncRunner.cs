using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Mcp;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Secrets;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// CoDex8 <c>profile-sync.ps1 prepare</c> / <c>mcp api</c>. PS today: WorkPrepare.ps1 /
/// ConductorMcpServer.ps1 CallProfileSyncPrepare / CallProfileSyncMcpApi +
/// ConductorProcessContract.ps1 Get-ProfileSyncPrepareArgs / Get-ProfileSyncMcpApiArgs +
/// ConductorProfileSync.ps1 Get-ConductorProfileSyncCommand.
/// The shared root command is configurable (<c>Conductor:ProfileSync:Command</c>).
/// </summary>
public sealed class ProfileSyncRunner
{
    private readonly IProcessRunner _processRunner;
    private readonly IOptions<ConductorOptions> _options;
    private readonly IProfileSyncVersionReader _versions;
    private readonly PriroTec.Conductor.Settings.Secrets.ConductorSecrets? _secrets;
    private readonly PriroTec.Conductor.Settings.ConductorSettings? _settings;
    private readonly ProfileSyncToolLock? _toolLock;

    // FETCH source auth for PS prepare — the shared source (gateway) PAT.
    // ISecretStore üzerinden (Settings.ConductorSecrets — .env'e düşmedi) + options yedek.
    public const string AgentPatEnvVar = "PROFILE_SYNC_AGENT_PAT";
    public const string FetchPatEnvVar = "PROFILE_SYNC_PAT";
    // Conductor-owned sandbox execution axis — NOT a prepare source-auth input.
    public const string ConductorSandboxFlag = "--conductor-sandbox";
    public const string ProjectFlag = "--project";
    public const string SkippedProjectPrefix = "UYARI (proje): ";
    // Malzeme tier'ı (Wave v1.24.0): yalnızca exclusion listesi boş DEĞİLken geçirilir —
    // boşsa flag hiç eklenmez, bayrak-olmayan sürümle bayt-özdeş (migration).
    public const string ExcludeSkillsFlag = "--exclude-skills";
    // The conductor lane writer takes the gateway lane PAT from here (never in
    // the url, never in argv).
    public const string LanePatEnvVar = "PROFILE_SYNC_LANE_PAT";

    // claude-desktop: the Desktop app strips an explicit child-process PAT even when
    // preferences exist, so it never joins the sandbox route.
    public const string ClaudeDesktopEditor = "claude-desktop";

    /// <summary>
    /// Coordinator identity: the PAT forwarded to the coordinator writer through the
    /// process environment, never through argv.
    /// </summary>
    public const string CoordinatorPatEnvVar = "PROFILE_SYNC_COORDINATOR_PAT";

    public ProfileSyncRunner(IProcessRunner processRunner, IOptions<ConductorOptions> options, IProfileSyncVersionReader versionReader, PriroTec.Conductor.Settings.Secrets.ConductorSecrets? secrets = null, PriroTec.Conductor.Settings.ConductorSettings? settings = null, ProfileSyncToolLock? toolLock = null)
    { _processRunner = processRunner; _options = options; _versions = versionReader; _secrets = secrets; _settings = settings; _toolLock = toolLock; }

    /// <summary>
    /// Same as <see cref="RunPrepareAsync(ProfileSelector, string, string, CancellationToken, string)"/>
    /// for the Conductor's OWN consumer/run surface. PROFILE_SYNC_PAT is still populated by the
    /// existing source-auth bridge (ISecretStore/options), never by the operator process env.
    /// PROFILE_SYNC_AGENT_PAT is a deliberately separate sandbox-auth input, forwarded to the
    /// MCP writers of this child only.
    /// </summary>
    public async Task<McpPlan> PrepareAsync(ProfileSelector selector, string targetDir, string editor, string? agentPat = null, string? surface = null, string? laneMcpUrl = null, CancellationToken cancellationToken = default, string? project = null)
    {
        // Plan first, gate second: the version that matters is the one that will
        // serve THIS request.
        var plan = PlanMcp(editor, !string.IsNullOrWhiteSpace(agentPat), !string.IsNullOrWhiteSpace(laneMcpUrl), surface);
        await EnsureMinimumVersionAsync(plan, cancellationToken, needsProjectBinding: !string.IsNullOrWhiteSpace(project),
            needsSkillExclusion: ProfileSelector.NormalizeSkills(selector.ExcludedSkills) is not null);
        await RunPrepareAsync(selector, targetDir, editor, cancellationToken, project);
        if (plan.ApiEditors is not null)
        {
            await RunMcpApiAsync(targetDir, plan.ApiEditors, agentPat, plan.Surface, cancellationToken, conductorSandbox: true);
        }
        if (plan.LaneEditors is not null)
        {
            await RunMcpLaneAsync(targetDir, plan.LaneEditors, laneMcpUrl!, agentPat, cancellationToken);
        }
        return plan;
    }

    private Task RunMcpLaneAsync(string targetDir, string editors, string laneMcpUrl, string? lanePat, CancellationToken cancellationToken)
        => RunAsync("mcp conductor", BuildMcpLaneArgs(targetDir, editors, laneMcpUrl),
            targetDir, BuildMcpLaneEnv(lanePat), cancellationToken);

    public Task RunPrepareAsync(ProfileSelector selector, string targetDir, string editor, CancellationToken cancellationToken, string? project = null)
    {
        var opt = _options.Value;
        return RunAsync("prepare",
            BuildArgs(selector, targetDir, editor, ConductorSettings.ApiBaseOf(_settings, opt), project),
            targetDir, BuildPrepareEnv(GatewayPat(opt)), cancellationToken);
    }

    public async Task<IReadOnlyList<string>> RunPrepareAsync(ProfileSelector selector, string targetDir, string editor, IReadOnlyList<string> projects, CancellationToken cancellationToken)
    {
        var opt = _options.Value;
        var result = await RunAsync("prepare",
            BuildArgs(selector, targetDir, editor, ConductorSettings.ApiBaseOf(_settings, opt), projects),
            targetDir, BuildPrepareEnv(GatewayPat(opt)), cancellationToken);
        return SkippedProjectNotices(result.Stderr);
    }

    public Task RunMcpApiAsync(string targetDir, string editors, string? agentPat, string surface, CancellationToken cancellationToken, bool conductorSandbox = false)
        => RunAsync("mcp api", BuildMcpApiArgs(targetDir, editors, ConductorSettings.ApiBaseOf(_settings, _options.Value), surface, conductorSandbox),
            targetDir, new Dictionary<string, string?> { [AgentPatEnvVar] = agentPat }, cancellationToken);

    public Task RunMcpConductorAsync(string targetDir, string editor, string conductorUrl, string? agentPat, CancellationToken cancellationToken)
        => RunAsync("mcp conductor", BuildMcpCoordinatorArgs(targetDir, editor, conductorUrl),
            targetDir, new Dictionary<string, string?> { [CoordinatorPatEnvVar] = agentPat }, cancellationToken);

    /// <summary>
    /// Agent identity lane writing:
    /// writes the agent identity into the target folder WITHOUT rewriting the profile
    /// files. Same plan semantics as PrepareAsync, but the agent PAT is treated as
    /// present here: the explicit call is the operator's lane request.
    /// </summary>
    public async Task WriteAgentIdentityAsync(string targetDir, string editor, string? agentPat, string? surface = null, CancellationToken cancellationToken = default, string? laneMcpUrl = null)
    {
        var plan = PlanMcp(editor, hasAgentPat: true, hasLaneUrl: !string.IsNullOrWhiteSpace(laneMcpUrl), surface);
        // The explicit lane-only selector is the authority to bind the identity
        // in an existing profile folder without rewriting policy/skills.
        var targetMissing = IdentityTargetMissing(plan);
        if (targetMissing is not null)
        {
            throw ConductorException.Rejected(
                "lane.identity.refresh.no.target",
                ConductorMessages.Text("profile.sync.identity.refresh.no.target", ("missing", (object)targetMissing)));
        }
        // Gated on the plan (with the real editors + surface), not a blanket `true`.
        await EnsureMinimumVersionAsync(plan, cancellationToken);
        if (plan.ApiEditors is not null)
        {
            await RunMcpApiAsync(targetDir, plan.ApiEditors, agentPat, plan.Surface, cancellationToken,
                conductorSandbox: true);
        }
        if (plan.LaneEditors is not null)
        {
            await RunMcpLaneAsync(targetDir, plan.LaneEditors, laneMcpUrl!, agentPat, cancellationToken);
        }
    }

    // Source-auth PAT runs in Settings\Secrets\ConductorSecrets (ISecretStore) — .env'e düşmedi
    // (Sistem A ayrımı). Options.PatToken yedeği yalnızca secret store yokken.
    private string? GatewayPat(PriroTec.Conductor.Configuration.ConductorOptions opt) => _secrets is not null ? _secrets.Get(PriroTec.Conductor.Settings.Secrets.SecretKeys.GatewayPat) : opt.Gateway.Pat;

    // The one subprocess wrapper. A failing exit is structured:
    // Extensions carries the step/exit/target and the trimmed stderr as the
    // exception's DATA — never in the Message (the data rides along for whoever
    // renders, this layer formats nothing). A command that cannot be launched at
    // all becomes an instrumented launch failure naming the configured package.
    private async Task<ProcessResult> RunAsync(string step, IReadOnlyList<string> args, string targetDir, IReadOnlyDictionary<string, string?> environment, CancellationToken cancellationToken)
    {
        var opt = _options.Value;
        using var use = _toolLock is null ? null : await _toolLock.EnterUseAsync(cancellationToken);
        ProcessResult result;
        try
        {
            result = await _processRunner.RunAsync(opt.ProfileSync.Command, args, targetDir, environment, null, null, cancellationToken);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw ConductorException.Instrument(
                "profile.sync.launch.failed",
                ConductorMessages.Text("profile.sync.launch.failed", ("command", (object)opt.ProfileSync.Command), ("error", (object)ex.Message),
                    ("package", (object)opt.ProfileSync.PackageId), ("source", (object)opt.ProfileSync.PackageSource)),
                ex,
                ErrorParams.Of(
                ("command", opt.ProfileSync.Command), ("error", ex.Message), ("package", opt.ProfileSync.PackageId), ("source", opt.ProfileSync.PackageSource)));
        }
        if (!result.Success)
        {
            var stderr = result.Stderr.Trim();
            const string failure = "profile.sync.step.failed";
            throw new ConductorException(failure, ConductorErrorKind.Failed,
                ConductorMessages.Text(failure, ("step", (object)step), ("exit", (object)result.ExitCode), ("target", (object)targetDir), ("stderr", (object)stderr)),
                innerException: null)
            {
                Extensions = new Dictionary<string, object?>
                {
                    ["step"] = step,
                    ["exit"] = result.ExitCode,
                    ["target"] = targetDir,
                    ["stderr"] = stderr,
                },
            };
        }
        return result;
    }

    /// <summary>
    /// Fail-break pre-flight: an existing, below-minimum sync tool refuses before any
    /// sync/update step moves files or changes versions. A reading that cannot be
    /// measured is NOT evidence either: it refuses as unmeasured.
    /// </summary>
    public async Task EnsureWorkFolderVersionAsync(CancellationToken cancellationToken)
        => EnsureSatisfied(EvaluateMachineVersion(await _versions.ReadAsync(cancellationToken)));

    /// <summary>
    /// "conductor is updated" — <b>machine-authoritative</b>, no target folder in scope:
    /// every surface threshold is required. Pure of IO so it is testable
    /// without a subprocess. Callers hold a <see cref="ProfileSyncVersionReading"/> they
    /// already measured.
    /// </summary>
    public static ProfileSyncVersionVerdict EvaluateMachineVersion(ProfileSyncVersionReading reading)
        => Verdict(reading, AllPlanThresholds);

    /// <summary>The single minimum the sync folder MUST be at — the MAX of every
    /// surface threshold, used while no target folder is in scope. The max form keeps
    /// it correct the moment any axis rises past it.</summary>
    public static Version MachineMinimumVersion => Highest(AllPlanThresholds).Minimum;

    /// <summary>Every surface threshold, each required — the folder-free gate.</summary>
    private static IReadOnlyList<ProfileSyncThreshold> AllPlanThresholds =>
        PlanThresholds(needsSandbox: true, needsCoordinator: true, needsSurfaceSet: true,
            needsConductorSandbox: true, needsProjectBinding: true, needsSkillExclusion: true,
            needsMultiProject: true);

    /// <summary>The per-request pre-flight: measures the sync tool version and gates it
    /// on the floors the request's plan actually needs.</summary>
    private async Task EnsureMinimumVersionAsync(ProfileSyncRunner.McpPlan plan, CancellationToken cancellationToken, bool needsProjectBinding = false, bool needsSkillExclusion = false)
        => EnsureSatisfied(EvaluateVersion(await _versions.ReadAsync(cancellationToken), plan.NeedsSandbox, needsCoordinator: false,
            needsSurfaceSet: plan.NeedsSurfaceSet, needsConductorSandbox: plan.NeedsConductorSandbox,
            needsProjectBinding: needsProjectBinding, needsSkillExclusion: needsSkillExclusion, needsMultiProject: false));

    private void EnsureSatisfied(ProfileSyncVersionVerdict verdict)
    {
        var updateCommand = ProfileSyncUpdater.UpdateCommandOf(_options.Value.ProfileSync);
        if (!verdict.Measured)
        {
            throw ConductorException.Instrument(
                "profile.sync.version.unmeasured",
                ConductorMessages.Text("profile.sync.version.unmeasured", ("evidence", (object?)verdict.Reading.Evidence), ("minimum", (object)verdict.Minimum.ToString()), ("reason", (object)verdict.Reason), ("update", (object)updateCommand)),
                null,
                extensions: ErrorParams.Of(
                ("evidence", verdict.Reading.Evidence), ("minimum", verdict.Minimum.ToString()), ("reason", verdict.Reason), ("update", updateCommand)));
        }
        if (!verdict.Satisfied)
        {
            const string refusal = "profile.sync.version.below.minimum";
            throw new ConductorException(refusal, ConductorErrorKind.Conflict,
                ConductorMessages.Text(refusal, ("installed", (object?)verdict.Reading.Version?.ToString()), ("minimum", (object)verdict.Minimum.ToString()),
                    ("reason", (object)verdict.Reason), ("evidence", (object?)verdict.Reading.Evidence), ("update", (object)updateCommand)),
                innerException: null)
            {
                Extensions = new Dictionary<string, object?>
                {
                    // Machine action hint: the exact update command the admin can run;
                    // a release that exposes no version reads here as Installed=null.
                    ["action"] = "profile.sync.update",
                    ["installed"] = verdict.Reading.Version?.ToString(),
                    ["minimum"] = verdict.Minimum.ToString(),
                    ["reason"] = verdict.Reason,
                    ["evidence"] = verdict.Reading.Evidence,
                    ["update"] = updateCommand,
                },
            };
        }
    }

    public static readonly Version MinimumVersion = new(1, 9, 0);
    /// <summary>The one floor the request's surface drags in: `--surface sandbox`
    /// GENERATES the conductor-call skill, and that generator shipped with
    /// ProfileSyncVersion 1.11.0. A default-surface (mcp) folder stays on the 1.9
    /// floor and keeps moving on it.</summary>
    public static readonly Version SandboxSurfaceMinimumVersion = new(1, 11, 0);
    /// <summary>The profile-sync surfaces axis minimum.</summary>
    public static readonly Version SurfaceSetMinimumVersion = new(1, 16, 0);
    /// <summary>The Conductor-owned guarded sandbox execution axis.</summary>
    public static readonly Version ConductorSandboxMinimumVersion = new(1, 18, 0);
    /// <summary>The CLI peer identity axis ships with PriroTec.ProfileSync 1.22.0 —
    /// <c>--project</c> binding on prepare. An earlier folder rejects the binding or
    /// silently ignores it, so the gate refuses first.</summary>
    public static readonly Version ProjectBindingMinimumVersion = new(1, 22, 0);
    /// <summary>Malzeme tier'ı (Wave v1.24.0): `--exclude-skills` bu sürümde doğdu.
    /// A folder without it would WRITE the profile and silently ship the skill — the
    /// gate refuses against the REQUESTED content; the answer is `update`.</summary>
    public static readonly Version SkillExclusionMinimumVersion = new(1, 24, 0);
    /// <summary>Multi-project prepare: prepare accepts several roots and emits them
    /// IN ARGUMENT ORDER. A folder without it would serve the multi-project request
    /// wrongly, so it is refused; the answer is update.</summary>
    public static readonly Version MultiProjectMinimumVersion = new(1, 26, 0);
    public static readonly Version CoordinatorMinimumVersion = new(1, 14, 0);

    /// <summary>Pure of IO so it is testable without a subprocess. Each surface its
    /// own measured floor — the highest REQUIRED one wins, section-scoped (PS0).</summary>
    public static ProfileSyncVersionVerdict EvaluateVersion(ProfileSyncVersionReading reading, bool needsSandbox, bool needsCoordinator = false, bool needsSurfaceSet = false, bool needsConductorSandbox = false, bool needsProjectBinding = false, bool needsSkillExclusion = false, bool needsMultiProject = false)
        => Verdict(reading, PlanThresholds(needsSandbox, needsCoordinator, needsSurfaceSet, needsConductorSandbox, needsProjectBinding, needsSkillExclusion, needsMultiProject));

    /// <summary>The surface thresholds as named, comparable rows — the pure
    /// number-level truth under the gate.</summary>
    internal static IReadOnlyList<ProfileSyncThreshold> PlanThresholds(bool needsSandbox, bool needsCoordinator, bool needsSurfaceSet, bool needsConductorSandbox, bool needsProjectBinding, bool needsSkillExclusion = false, bool needsMultiProject = false)
        => new[]
        {
            // The base floor is always required.
            new ProfileSyncThreshold(true, MinimumVersion, string.Empty),
            new ProfileSyncThreshold(needsSandbox, SandboxSurfaceMinimumVersion,
                ConductorMessages.Text("profile.sync.version.reason#sandbox", ("sandbox", "sandbox"))),
            new ProfileSyncThreshold(needsCoordinator, CoordinatorMinimumVersion,
                ConductorMessages.Text("profile.sync.version.reason#coordinator")),
            new ProfileSyncThreshold(needsSurfaceSet, SurfaceSetMinimumVersion,
                ConductorMessages.Text("profile.sync.version.reason#surface.set")),
            new ProfileSyncThreshold(needsConductorSandbox, ConductorSandboxMinimumVersion,
                ConductorMessages.Text("profile.sync.version.reason#conductor.sandbox", ("flag", ConductorSandboxFlag), ("env", LanePatEnvVar))),
            new ProfileSyncThreshold(needsProjectBinding, ProjectBindingMinimumVersion,
                ConductorMessages.Text("profile.sync.version.reason#project", ("flag", ProjectFlag))),
            new ProfileSyncThreshold(needsSkillExclusion, SkillExclusionMinimumVersion,
                ConductorMessages.Text("profile.sync.version.reason#skill.exclusion", ("flag", ExcludeSkillsFlag))),
            new ProfileSyncThreshold(needsMultiProject, MultiProjectMinimumVersion,
                ConductorMessages.Text("profile.sync.version.reason#multi.project", ("flag", ProjectFlag))),
        };

    private static ProfileSyncVersionVerdict Verdict(ProfileSyncVersionReading reading, IReadOnlyList<ProfileSyncThreshold> thresholds)
    {
        var highest = Highest(thresholds);
        return new ProfileSyncVersionVerdict(reading, highest.Minimum, highest.Reason);
    }

    /// <summary>The required threshold with the highest minimum (PS0).</summary>
    internal static ProfileSyncThreshold Highest(IReadOnlyList<ProfileSyncThreshold> thresholds)
        => thresholds.Where(t => t.Required).MaxBy(t => t.Minimum)!;

    /// <summary>
    /// Sync aracı atlanan her `--project` için stderr'e "UYARI (proje): …"
    /// satırı basıyor — hariç-tutulan ama HATA OLMAYAN proje bu satırla biter. Saf
    /// ayrıştırıcı burada, transport'tan ayrı.
    /// </summary>
    public static IReadOnlyList<string> SkippedProjectNotices(string stderr)
        => (stderr ?? string.Empty).Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.StartsWith(SkippedProjectPrefix, StringComparison.Ordinal))
            .Select(line => line[SkippedProjectPrefix.Length..].Trim())
            .Where(notice => notice.Length > 0)
            .ToList();

    private static readonly string[] LegacyPrepareMcpEnvVars =
        ["PROFILE_SYNC_AGENT_PAT", "PROFILE_SYNC_CONDUCTOR_MCP_URL", "PROFILE_SYNC_CONDUCTOR_LANE_MCP_URL"];

    // Shared PROFILE_SYNC_PAT policy (fetch auth only; MCP is tokenless) + EXPLICIT control-env
    // scrubbing of every legacy prepare MCP input.
    public static IReadOnlyDictionary<string, string?> BuildPrepareEnv(string? gatewayPat)
    {
        var env = LegacyPrepareMcpEnvVars.ToDictionary(k => k, _ => (string?)string.Empty);
        if (!string.IsNullOrWhiteSpace(gatewayPat)) env[FetchPatEnvVar] = gatewayPat;
        return env;
    }

    public static IReadOnlyList<string> BuildArgs(ProfileSelector selector, string targetDir, string editor, string? apiBase, string? project = null)
        => BuildArgs(selector, targetDir, editor, apiBase, string.IsNullOrWhiteSpace(project) ? [] : [project]);

    // Pair-binding: boş olmayan her proje için bir `--project` eklenir; proje
    // yoksa argv eskisiyle bayt-özdeş. Tekrarlar (kırpıldıktan sonra) tekilleştirilir.
    public static IReadOnlyList<string> BuildArgs(ProfileSelector selector, string targetDir, string editor, string? apiBase, IReadOnlyList<string> projects)
    {
        var args = new List<string>
        {
            "prepare", "--role", selector.Role,
        };
        if (!string.IsNullOrWhiteSpace(selector.WorkType)) { args.Add("--work-type"); args.Add(selector.WorkType); }
        if (!string.IsNullOrWhiteSpace(selector.Scope)) { args.Add("--scope"); args.Add(selector.Scope); }
        if (!string.IsNullOrWhiteSpace(selector.Stack)) { args.Add("--stack"); args.Add(selector.Stack); }
        args.Add("--model-tier"); args.Add(selector.ModelTier);
        foreach (var project in projects.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct(StringComparer.Ordinal))
        { args.Add(ProjectFlag); args.Add(project); }
        // `--exclude-skills ad[,ad2…]`: matlaştırılacak beceriler.
        // Yalnız liste boş DEĞİLKEN gider — tier'sız istek bayt-özdeş (migration).
        if (ProfileSelector.NormalizeSkills(selector.ExcludedSkills) is { } excluded)
        { args.Add(ExcludeSkillsFlag); args.Add(string.Join(",", excluded)); }
        args.Add("--target-dir"); args.Add(targetDir);
        args.Add("--editors"); args.Add(editor);
        if (!string.IsNullOrWhiteSpace(apiBase)) { args.Add("--api-base"); args.Add(apiBase); }
        return args;
    }

    /// <summary>Shared profile-sync argv builder for agent-execution route.</summary>
    // Surface axis: default `mcp` (the MCP/API surface), `none` control-only, single `cli`,
    // a CSV combination, and `sandbox`. Conductor-owned sandbox execution requests add only
    // the Conductor sandbox flag; generic prepares omit it.
    public static IReadOnlyList<string> BuildMcpApiArgs(string targetDir, string editor, string? apiBase, string surface = "mcp", bool conductorSandbox = false)
    {
        var args = new List<string>
        {
            "mcp", "api", "--editors", editor, "--target-dir", targetDir,
        };
        if (!string.IsNullOrWhiteSpace(apiBase)) { args.Add("--api-base"); args.Add(apiBase); }
        // Only when asked for — the argv stays byte-identical for
        // anything that never touches the surface axis.
        if (surface != "mcp") { args.Add("--surface"); args.Add(surface); }
        // Never infer active sandbox execution from the MCP/CLI surface members.
        if (conductorSandbox) args.Add(ConductorSandboxFlag);
        return args;
    }

    /// <summary>
    /// The conductor lane: its own URL + its own PAT.
    /// </summary>
    public static IReadOnlyList<string> BuildMcpLaneArgs(string targetDir, string editor, string laneMcpUrl)
        => ["mcp", "conductor", "lane", "--url", laneMcpUrl, "--editors", editor, "--target-dir", targetDir];

    // The PAT travels ONLY as env, never argv.
    public static IReadOnlyDictionary<string, string?> BuildMcpLaneEnv(string? lanePat)
        => new Dictionary<string, string?> { [LanePatEnvVar] = string.IsNullOrWhiteSpace(lanePat) ? string.Empty : lanePat };

    /// <summary>MCP-only editors — editors without a CLI surface.</summary>
    public static readonly IReadOnlyList<string> McpFileEditors = ["claude-code", "cursor", "trae"];

    /// <summary>
    /// PS parity: <c>Split-McpEditors -ForAgent</c>. Controls routing only;
    /// identity is carried solely by MCP env (PROFILE_SYNC_AGENT_PAT / PROFILE_SYNC_LANE_PAT).
    /// • agent PAT && sandbox ⇒ MCP-only editors go into the API/SANDBOX route.
    /// • agent PAT && mcp ⇒ MCP-only editors and claude-desktop use the API/MCP route.
    /// • otherwise no API route.
    ///
    /// The plan also carries the wire surface string the request resolves to
    /// (<see cref="ExecutionProfileVocabulary.DefaultSurfaces"/> when the caller passes
    /// none), read via <see cref="McpPlan.NeedsSandbox"/> / <see cref="McpPlan.NeedsSurfaceSet"/>.
    ///
    /// <paramref name="hasLaneUrl"/> = the caller has a conductor lane: MCP-only editors
    /// also go to the conductor-owned LANE writer (`mcp conductor lane`). An empty
    /// selection degrades loudly ("skipped", NEVER throw).
    /// </summary>
    public static McpPlan PlanMcp(string? editors, bool hasAgentPat, bool hasLaneUrl, string? surface = null)
        => Plan(editors, hasAgentPat, hasLaneUrl, surface is null ? ExecutionProfileVocabulary.DefaultSurfaces : ExecutionProfileVocabulary.ParseSurfaceWire(ConductorMessages.Text("surface.unknown#part.where.profile.sync"), surface));

    /// <summary>PS parity: the surfaces travel as a set; a literal `none` alone
    /// remains a family member and can never combine with other routes.</summary>
    public static McpPlan PlanMcp(string? editors, bool hasAgentPat, bool hasLaneUrl, IReadOnlyCollection<string> surfaces)
    {
        var members = surfaces.Select(s => ExecutionProfileVocabulary.CanonicalSurface(s)
            ?? throw ExecutionProfileVocabulary.UnknownSurface(ConductorMessages.Text("surface.unknown#part.where.profile.sync"), s)).ToHashSet(StringComparer.Ordinal);
        if (members.Count == 0 || (members.Count > 1 && members.Contains("none")))
        {
            throw ConductorException.Rejected(
                "surface.unknown",
                ConductorMessages.Text(
                    "surface.unknown#set",
                    ("surfaces", (object)string.Join(", ", surfaces)),
                    ("none", (object)"none")));
        }
        members.Remove("none");
        return Plan(editors, hasAgentPat, hasLaneUrl, [.. members]);
    }

    private static McpPlan Plan(string? editors, bool hasAgentPat, bool hasLaneUrl, IReadOnlyCollection<string> members)
    {
        var memberSet = members.ToHashSet(StringComparer.Ordinal);
        var wire = ExecutionProfileVocabulary.SurfaceWire(memberSet);
        var extractsSandboxScript = memberSet.Contains("sandbox");
        var requested = string.IsNullOrWhiteSpace(editors) ? new[] { "claude-code" }
            : editors.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var skipped = new List<string>();
        string? api = null;
        if (hasAgentPat && extractsSandboxScript)
        {
            api = FilterEditors(IsMcpFileEditor);
            if (Array.Exists(requested, e => string.Equals(e, ClaudeDesktopEditor, StringComparison.OrdinalIgnoreCase)))
            {
                // Desktop carries no identity PAT in its child process; do not silently
                // gain a session/env route there.
                skipped.Add(ConductorMessages.Text("profile.sync.plan.skipped#desktop.sandbox", ("desktop", (object)ClaudeDesktopEditor)));
            }
            if (api is null)
            {
                // Never a hard failure: a throw would take the whole prepare down.
                skipped.Add(ConductorMessages.Text(
                    "profile.sync.plan.skipped#sandbox",
                    ("editors", (object?)editors),
                    ("fileEditors", (object)string.Join(", ", McpFileEditors))));
            }
        }
        else if (hasAgentPat && memberSet.Contains("mcp"))
        {
            // MCP/API materialization can safely carry every MCP-only editor and Desktop.
            api = FilterEditors(e => string.Equals(e, ClaudeDesktopEditor, StringComparison.OrdinalIgnoreCase)
                || IsMcpFileEditor(e));
            if (api is null)
            {
                skipped.Add(ConductorMessages.Text(
                    "profile.sync.plan.skipped#api",
                    ("editors", (object?)editors),
                    ("fileEditors", (object)string.Join(", ", McpFileEditors)),
                    ("desktop", (object)ClaudeDesktopEditor)));
            }
        }

        string? lane = null;
        if (hasLaneUrl)
        {
            lane = FilterEditors(IsMcpFileEditor);
            if (lane is null)
            {
                skipped.Add(ConductorMessages.Text(
                    "profile.sync.plan.skipped#lane",
                    ("editors", (object?)editors),
                    ("fileEditors", (object)string.Join(", ", McpFileEditors)),
                    ("desktop", (object)ClaudeDesktopEditor)));
            }
        }

        return new McpPlan(api, lane, skipped, wire, hasAgentPat);

        string? FilterEditors(Func<string, bool> accepts)
        {
            var list = requested.Where(accepts).ToList();
            return list.Count > 0 ? string.Join(",", list) : null;
        }
    }

    internal static bool IsMcpFileEditor(string editor)
        => McpFileEditors.Contains(editor, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A read-only identity refresh must know whether its LANE member is
    /// the whole route: without the `mcp` surface only the lane can carry identity.
    /// </summary>
    public static bool IdentityInLaneOnly(McpPlan plan)
        => !plan.Surfaces.Contains("mcp");

    public static string? IdentityTargetMissing(McpPlan plan)
    {
        if (!IdentityInLaneOnly(plan)) return plan.ApiEditors is not null ? null : string.Join(" ", plan.Skipped);
        return plan.LaneEditors is not null ? null
            : ConductorMessages.Text(
                "profile.sync.identity.target.missing#lane.only",
                ("surface", (object?)plan.Surface),
                ("lane", (object)"conductor-lane"),
                ("skipped", (object?)(plan.Skipped.Count > 0 ? " (" + string.Join(" ", plan.Skipped) + ")" : "")));
    }

    /// <summary>
    /// The conductor MCP coordinator writer. ONLY the provisioner identity
    /// (PROFILE_SYNC_COORDINATOR_PAT) is forwarded to the writer, through the env.
    /// </summary>
    public static IReadOnlyList<string> BuildMcpCoordinatorArgs(string targetDir, string editor, string conductorUrl)
        => ["mcp", "conductor", "coordinator", "--url", conductorUrl, "--editors", editor, "--target-dir", targetDir];

    public sealed record McpPlan(string? ApiEditors, string? LaneEditors, IReadOnlyList<string> Skipped, string Surface, bool LaneCarriesPat)
    {
        public IReadOnlyList<string> Surfaces => Surface == "none" ? [] : Surface.Split(',');

        /// <summary>The request needs the sandbox floor ONLY for the `sandbox` surface
        /// on the API route.</summary>
        public bool NeedsSandbox => ApiEditors is not null && Surfaces.Contains("sandbox");
        public bool NeedsSurfaceSet => ApiEditors is not null && Surfaces.Count > 1;
        public bool NeedsConductorSandbox => ApiEditors is not null;
        public bool NeedsLanePat => LaneEditors is not null;
        public bool LaneReachesSandbox => LaneEditors is not null && LaneCarriesPat && ConductorMcpRoutes.Lane.Tools.Contains("run_sandbox_job");
    }
}
