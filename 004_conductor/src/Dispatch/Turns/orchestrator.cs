/*
 * Declares immutable records nested in the partial TurnOrchestrator that group the values its
 * dispatch, delivery, dependency-reading and launch steps pass around.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    private sealed partial record DispatchReady;

    /// <summary>
    /// The three delegates each take a TurnExecutionProfile, so message, response and launch
    /// command are produced per profile instead of stored once; Gates keeps service URL, token,
    /// server name and paths in one tuple.
    /// </summary>
    private sealed record HeldIssueDispatch(
        IReadOnlyList<TurnView> Roster,
        string? ReturnSource,
        string JournalChannel,
        string ReturnAddress,
        FallbackSite Site,
        (string ServiceUrl, string Token, string ServerName, IReadOnlyList<string> Paths) Gates,
        string? SettingsPath,
        string? PermissionMode,
        double? IdentityAge,
        string DispatchId,
        string Message,
        LaunchCommand Args,
        Func<TurnExecutionProfile, string, string> ComposeMessage,
        Func<TurnExecutionProfile, string> ComposeResponse,
        Func<TurnExecutionProfile, string, LaunchCommand> LaunchArgs,
        TurnWaitCommand WaitCommand);

    /// <summary>
    /// Failure is null when no ConductorException was recorded alongside the evidence.
    /// </summary>
    private sealed record ReviveDelivery(
        string Evidence,
        ConductorException? Failure);

    /// <summary>
    /// All three fields are nullable, so any mix may be present; being internal, this record is
    /// reachable within the assembly outside TurnOrchestrator.
    /// </summary>
    internal sealed record DependencyReading(
        PhaseSummary? Summary,
        PhaseDetail? Detail,
        string? Failure);

    private sealed partial record TurnVerifyLaunch(
        string DispatchId,
        string SessionName,
        string WorktreePath,
        string JobId,
        TurnExecutionProfile Profile,
        LaneLaunch LaneLaunch,
        Func<TurnExecutionProfile, string, string> Compose,
        Func<TurnExecutionProfile, string, LaunchCommand> LaunchArgs,
        Func<CancellationToken, Task<FallbackSite>> Site);
}
