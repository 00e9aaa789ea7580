/*
 * Declares the resolution codes behind a readiness check's Resolution sentence as string constants
 * sharing the turn.readiness.fix prefix, and gathers all thirty of them into All in declaration
 * order. All is kept by hand. A new constant shows up in it only if it is also added to the list,
 * so any walk over All would miss a code declared only as a constant.
 */
namespace PriroTec.Conductor.Readiness;

/// <summary>The closed set of turn.readiness.fix.* resolution codes: a check's Resolution sentence is a registry resource rendered through the locale hop, so the payload carries the code and its typed params. <see cref="ReadinessFixCodes.All"/> is the completeness roster.</summary>
public static class ReadinessFixCodes
{
    /// <summary>
    /// Setup is a dotted prefix of SetupGaps, so compare codes for exact equality; a prefix test on
    /// Setup would also catch the gaps variant.
    /// </summary>
    public const string Setup = "turn.readiness.fix.setup";
    public const string SetupGaps = "turn.readiness.fix.setup.gaps";
    public const string Gateway = "turn.readiness.fix.gateway";
    public const string WorktreeRoot = "turn.readiness.fix.worktree.root";
    public const string ProfileSync = "turn.readiness.fix.profile.sync";
    /// <summary>
    /// LaunchDefault extends Launch with ".default", and ClaudeExeMachine extends ClaudeExe the
    /// same way, so each pair holds two separate codes.
    /// </summary>
    public const string LaunchDefault = "turn.readiness.fix.launch.default";
    public const string ClaudeExeMachine = "turn.readiness.fix.claude.exe.machine";
    public const string ClaudeExe = "turn.readiness.fix.claude.exe";
    public const string Launch = "turn.readiness.fix.launch";
    public const string Seat = "turn.readiness.fix.seat";
    public const string SeatLedger = "turn.readiness.fix.seat.ledger";
    /// <summary>
    /// Area is a prefix of every AreaMismatch code, and PhaseArea is a prefix of
    /// PhaseAreaResolution. Matching must take the whole string.
    /// </summary>
    public const string Area = "turn.readiness.fix.area";
    public const string LegacyLane = "turn.readiness.fix.legacy.lane";
    public const string PhaseScopeRequired = "turn.readiness.fix.phase.scope.required";
    public const string PhaseArea = "turn.readiness.fix.phase.area";
    public const string PhaseAreaResolution = "turn.readiness.fix.phase.area.resolution";
    /// <summary>
    /// The wizard and panel variants keep the AreaMismatch prefix but remain codes of their own.
    /// </summary>
    public const string AreaMismatch = "turn.readiness.fix.area.mismatch";
    public const string AreaMismatchWizard = "turn.readiness.fix.area.mismatch.wizard";
    public const string AreaMismatchPanel = "turn.readiness.fix.area.mismatch.panel";
    public const string RoleCoverage = "turn.readiness.fix.role.coverage";
    /// <summary>
    /// App prefixes AppGateway and AppRegistry, just as Seat prefixes SeatLedger.
    /// </summary>
    public const string App = "turn.readiness.fix.app";
    public const string AppGateway = "turn.readiness.fix.app.gateway";
    public const string AppRegistry = "turn.readiness.fix.app.registry";
    public const string Checkouts = "turn.readiness.fix.checkouts";
    public const string RootRefresh = "turn.readiness.fix.root.refresh";
    public const string ExpectedBranch = "turn.readiness.fix.expected.branch";
    /// <summary>
    /// Profile prefixes both ProfileStore and ProfileSync, so all three stay distinct only under
    /// exact comparison.
    /// </summary>
    public const string Profile = "turn.readiness.fix.profile";
    public const string ProfileStore = "turn.readiness.fix.profile.store";
    public const string LocalModel = "turn.readiness.fix.local.model";

    /// <summary>The agent-ops publish fix.</summary>
    public const string AgentOpsPublish = "turn.readiness.fix.agent.ops.publish";

    /// <summary>Every code this class defines — the authoritative roster over the values above. A new fix.* code must be added here.</summary>
#pragma warning disable MSG004 MSG010 MSG011
    public static readonly IReadOnlyList<string> All =
    [
        Setup,
        SetupGaps,
        Gateway,
        WorktreeRoot,
        ProfileSync,
        LaunchDefault,
        ClaudeExeMachine,
        ClaudeExe,
        Launch,
        Seat,
        SeatLedger,
        Area,
        LegacyLane,
        PhaseScopeRequired,
        PhaseArea,
        PhaseAreaResolution,
        AreaMismatch,
        AreaMismatchWizard,
        AreaMismatchPanel,
        RoleCoverage,
        App,
        AppGateway,
        AppRegistry,
        Checkouts,
        RootRefresh,
        ExpectedBranch,
        Profile,
        ProfileStore,
        LocalModel,
        AgentOpsPublish,
    ];
#pragma warning restore MSG004 MSG010 MSG011
}
