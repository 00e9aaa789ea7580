using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Teams;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// The pure dispatch seam: composes the ordered lane launch and the
/// Build Preflight from one input, and carries a dispatch across Build Preflight
/// hold/resume so the held composition replays exactly, including its one-shot fallback.
///
/// The noun is the orchestration itself, not either face of it: <c>dispatch</c> is a
/// noun, and both faces CONSUME it — the CLI renders this (input, result) to the dispatch sheet,
/// POST /dispatch returns the body and parks the spawn through here. The result owns its operator
/// text (<see cref="DispatchResult.Sheet"/>) and its spawn (<see cref="DispatchResult.Spawn"/>).
///
/// There is one and only one compositional seam: <see cref="Orchestrate"/>. It DELEGATES launch
/// composition to the four <c>Launch*Async</c> paths and read-has seams,
/// in the SAME order <see cref="TurnDispatcher.DispatchAsync"/> composes them — author, verifier,
/// verify-start, build-preflight — so the ordered lane launch is byte-equivalent and lane
/// ownership, pins, activity and takeovers stay exactly where they are.
///
/// Hold/resume does NOT divert a dispatch through a second, inline composition that could
/// diverge from the seam. The seam has exactly two reads of a build lane — the standing verify
/// start and the Build Preflight step — and both happen STRICTLY AFTER the four independent
/// launches. So <see cref="Orchestrate"/> performs those two reads, and then RETURNS (via
/// <see cref="DispatchResult.Hold"/>) rather than composing, the moment a build lane is running:
/// a held dispatch has NOT composed any of the four launches yet. What is carried is the inputs of
/// exactly that held read — the coordinator context, preflight refs, settings path, permission
/// mode and identity age — NOT the built launch STRINGS: <see cref="DispatchResult"/>'s abstract
/// <c>Resume(verdict, expandedAt, replan)</c> re-composes them through this same
/// <see cref="Orchestrate"/>, so actuation, wake scheduling, return prompts and activity markers
/// are the same code path as a fresh dispatch (order, names, fallback, actuation,
/// wake all still agree), and the one-shot fallback consumption stays observable across the hold
/// because it lives in the carried coordinator context, which honours it at the same point a fresh
/// compose does. <see cref="DispatchResult.HoldReplanAsync"/> re-declares the build plan behind the same pure
/// admission preview (<see cref="DispatcherProbe.PreviewAdmissionAsync"/>, no lanes actuated) and,
/// when the re-planned build admits, resumes the recomposed dispatch — and ONLY when it admits
/// (a re-planned tree can demand MORE lanes and still be held; an aggregate failure stays held).
/// </summary>
public sealed partial class TurnOrchestrator
{
    /// <summary>
    /// The carried input of a HELD dispatch — NOT a
    /// copy of the launch strings. The composition seam is atomic with respect to hold:
    /// <see cref="TurnDispatcher.DispatchAsync"/> interleaves the four independent launches with
    /// the two seam READS, and every read of a build lane (standing verify start, Build
    /// Preflight) happens strictly AFTER all four launches. So when a dispatch holds — the last
    /// point the seam would consult a build lane — NOTHING else has actuated for these roles:
    /// every human-authored pin is still awaited, nothing else has consumed lane key material,
    /// advanced reviewer plan or authority, and no monitor/watchdog state has been written.
    ///
    /// Holding therefore only has to remember WHICH seam step stopped, plus the already-admitted
    /// roster and the preflight references the FINISH phase will load. Resuming does not replay a
    /// physical-state read and does not blindly compose what was carried — it decides, against
    /// lane currency as of the verdict, how this exact dispatch should proceed. The caller's
    /// original message is carried always — it is what
    /// <see cref="TurnDispatcher.ComposeDispatchMessage"/> re-delivers (with any coalesced
    /// carried message, itself held coordinator state).
    /// </summary>
    private sealed record HeldDispatch(
        IReadOnlyList<TurnView> Roster,
        TurnReturnResolution Resolution,
        FallbackSite Site,
        (string?, string?, string?, string?, IReadOnlyList<string>) Coordinator,
        List<string> Preflight,
        string SettingsPath,
        string PermissionMode,
        double? IdentityAge,
        string DispatchId,
        TurnVerifyBuild VerifyStart,
        BuildJobRecord? AwaitingJob,
        string Message,
        LaunchCommand Args,
        Func<TurnExecutionProfile, string, string> ComposeMessage,
        Func<TurnExecutionProfile, string> ComposeResponse,
        Func<TurnExecutionProfile, string, LaunchCommand> LaunchArgs,
        TurnWaitCommand? WaitCommand,
        TurnAreaChoice? AreaChoice,
        TurnReviveCandidate? ReviveCandidate,
        string? PhaseTakeover);

    /// <summary>
    /// The row anchor <see cref="RowAnimator"/> seizes on: ONE description of the
    /// row this dispatch animates, over BOTH iteration row shapes. The two surfaces re-derive it
    /// independently and byte-alike (CLI <c>Dispatch/Cli.cs</c> runker row, MCP
    /// <c>Dispatcher.RunkerRow</c> card) — and a review found they had diverged (the issue
    /// head's <c>"issue:"</c> TaskRef and human-work TITLE), so the shared forms live HERE.
    /// </summary>
    private sealed record DispatchRowAnchor(
        string? Project, TurnRecordBinding? Binding, string? TaskRef, long? ReviewId,
        string? ReviewResult, string? PhaseStatus)
    {
        /// <summary>The anchor of a phase row: the phase title's frozen <c>T{task}P{n}</c>
        /// TaskRef, its latest review record (matching <c>task-phase reviews</c>' newest-first
        /// pick), and its status.</summary>
        public static DispatchRowAnchor Of(PhaseDetail phase, int phaseNumber, string? taskRef) => new(
            phase.TaskContext.Project,
            new TurnRecordBinding.Phase(phase.TaskContext.TaskNumber, phaseNumber),
            taskRef, phase.LatestReview?.Id, NullIfBlank(phase.LatestReview?.Result),
            phase.Status);

        /// <summary>The anchor of an issue work head: rides issue #<c>work.IssueNumber</c>,
        /// the head's surfaced label, no review/status — an
        /// issue head has neither.</summary>
        public static DispatchRowAnchor OfIssue(string? project, TurnRecordBinding.IssueWork work) => new(
            project, work, null, null, null, null);
    }

    /// <summary>What <see cref="Orchestrate"/> returns when the seam composed a readied dispatch — the
    /// SAME tuple, named, so the (already long) returns stay legible.</summary>
    private sealed partial record DispatchReady(
        LaneRole LaneRole,
        TurnProfileContext ProfileContext,
        TurnExecutionProfile Profile,
        LaneLaunch LaneLaunch,
        PhaseArea? Area = null)
    {
        /// <summary>The activity surface's named target — derived from the profile, never
        /// hardcoded, so a future provider's delivery target needs no edit here.</summary>
        public string DispatchTarget => this.LaneLaunch.Target.ToString().ToLowerInvariant();
    }
}
