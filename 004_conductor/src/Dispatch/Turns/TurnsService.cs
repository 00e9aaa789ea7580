/*
 * Defines TurnView, a record describing one turn. Its required fields are identity, name, working
 * directory, kind, standing, evidence text, start time, age in hours and whether the host is
 * alive. Many optional fields default to null, or to an empty string for Worktree. They cover
 * lane, transcript size, coordinator, task, phase and issue work, execution profile, usage, build,
 * return delivery, skill evidence and return signals. Evidence is held twice: as display text, and
 * as a typed code with parameters and parts.
 */
using PriroTec.Conductor.Bootstrap.Process;
using PriroTec.Conductor.Bootstrap.Wire;
using PriroTec.Conductor.Data.Databases;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Sessions;
using PriroTec.Conductor.Domain;
using PriroTec.Conductor.Domain.Text;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Samples.Wire;
using PriroTec.Conductor.Services.Transcripts;
using PriroTec.Conductor.Skills.Usage;
using Dapper;
using Microsoft.Extensions.Logging;
using ConductorOperationLog = PriroTec.Conductor.Logging.ConductorOperationLog;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <param name="EvidenceCode">Typed code for <see cref="Evidence"/>.</param>
public sealed record TurnView(
   string Id, string SessionId, string Name, string Cwd,
   string Kind, string Standing, string Evidence,
   DateTimeOffset StartedAt, double AgeHours, bool HostAlive,
   string? Lane = null,
   long? TranscriptBytes = null,
   string? Target = null,
   string Worktree = "",
   string? CoordinatorAddress = null,
   string? CoordinatorLiveness = null,
   string? Project = null,
   string? TaskRef = null,
   int? TaskNumber = null,
   int? PhaseNumber = null,
   string? Intent = null,
   string? ExecutionProfile = null,
   string? Model = null,
   string? Effort = null,
   string? ProfileSource = null,
   IReadOnlyList<TurnProfileApplication>? ProfileEvidence = null,
   string? CoordinatorSessionId = null,
   string? CoordinatorCurrentName = null,
   bool CoordinatorReaddressNeeded = false,
   TurnUsageSummary? Usage = null,
   DateTimeOffset? ClosedAt = null,
   string? ProfileSlot = null,
   string? FallbackReason = null,
   string? ExecutionFailure = null,
   TurnBuildState? Build = null,
   TurnReturnDelivery? ReturnDelivery = null,
   string? IssueRef = null,
   int? IssueWorkOrdinal = null,
   string? IssueWorkStage = null,
   TurnLaneBuild? LaneBuild = null,
   TurnSkillEvidence? SkillEvidence = null,
   string? EvidenceCode = null,
   IReadOnlyDictionary<string, object?>? EvidenceParams = null,
   IReadOnlyList<CodedPart>? EvidenceParts = null,
   IReadOnlyList<TurnReturnSignalView>? ReturnSignals = null,
   TurnSkillExclusion? SkillExclusion = null)
{
   /// <summary>
   /// Returns a copy through a `with` expression and leaves the original unchanged. The four
   /// evidence fields are all taken from one TurnEvidence, so the text, code, parameters and parts
   /// stay in agreement. Every other field is carried over as it was.
   /// </summary>
   public TurnView WithEvidence(TurnEvidence evidence) => this with
   {
      Evidence = evidence.Text.Text,
      EvidenceCode = evidence.Text.Code,
      EvidenceParams = evidence.Text.Params,
      EvidenceParts = evidence.Parts,
   };
}
