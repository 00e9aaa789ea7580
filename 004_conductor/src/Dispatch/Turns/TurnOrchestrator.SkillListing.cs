using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Contracts;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Jobs;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Safety;
using PriroTec.Conductor.Security;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed partial class TurnOrchestrator
{
    /// <summary>
    /// The skill-listing observation, confirmed by more than one transcript
    /// snapshot when the first view carries none.
    ///
    /// Claude Code delivers the available skills a fraction of a second after
    /// the session announces itself, and a caller that reads the session
    /// right away never sees them. The confirming delay costs only that wait
    /// in the not-seen case; a turn whose first view already shows the
    /// listing pays nothing, and the two values are configuration so a slow
    /// lane is not held to this one's pace.
    /// </summary>
    private async Task<TurnSkillListing> ConfirmTurnSkillListingAsync(
        TurnView opened, CancellationToken ct)
    {
        var attempts = Math.Max(1, Opt.Turns.DeliveryConfirmationAttempts);
        var pause = TimeSpan.FromMilliseconds(Math.Max(0, Opt.Turns.DeliveryPollIntervalMs));
        for (var attempt = 1; ; attempt++)
        {
            var skillsLoad = await _sessionHost.LoadTranscriptAsync(
                opened.Id, opened.SessionId, opened.Cwd, opened.Lane, opened.Target, ct);
            var skills = TurnSkillEvidenceReader.Listing(skillsLoad);
            if (skills.Status != "olculdu" && attempt < attempts)
            {
                await Task.Delay(pause, _clock, ct);
                continue;
            }
            if (attempt > 1 && skills.Note is not null)
                skills = skills with
                {
                    Note = ConductorMessages.Text(
                        "turn.note.birth.skill.listing.attempts",
                        ("note", skills.Note),
                        ("attempt", attempt))
                };
            return skills;
        }
    }

    private async Task<(bool? binding, TurnBindingSource? source)> ReadBoundPhaseBindingAsync(
        int taskNumber, int phaseNumber, PhaseSummary? current,
        IReadOnlyList<PhaseSummary>? phases, string? listFailure,
        List<string> preflight, List<string> warnings, CancellationToken ct)
    {
        TurnBindingSource? source = null;
        if (current is null)
        {
            // A failed or empty list has no phase to look at, but a failure
            // says *why* — so its reason is disclosed alongside the missing
            // phase case.
            var reason = phases is null
                ? ConductorMessages.Text("turn.warning.upstream.binding.unmeasured#part.reason.list.unread", ("failure", listFailure))
                : ConductorMessages.Text("turn.warning.upstream.binding.unmeasured#part.reason.phase.missing", ("phase", phaseNumber));
            warnings.Add(ConductorMessages.Text("turn.warning.upstream.binding.unmeasured", ("reason", reason)));
            preflight.Add(ConductorMessages.Text("turn.preflight.binding#unmeasured", ("reason", reason)));
            return (null, null);
        }
        if (current.DependsOn is { } declared)
        {
            source = new(declared, true, false);
            preflight.Add(ConductorMessages.Text("turn.preflight.binding#declared", ("phase", declared)));
        }
        else if (phaseNumber <= 1)
        {
            preflight.Add(ConductorMessages.Text("turn.preflight.binding#first.phase", ("phase", phaseNumber)));
            return (false, null);
        }
        else
        {
            source = new(phaseNumber - 1, false, false);
            preflight.Add(ConductorMessages.Text("turn.preflight.binding#previous", ("phase", source.PhaseNumber)));
        }
        try
        {
            var previous = await _taskServer.GetPhaseAsync(taskNumber, source.PhaseNumber, ct);
            return (previous.HasBinding, source);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // The guard's ground could not be read. The call still proceeds,
            // and the caller is told why.
            warnings.Add(source.Declared
                ? ConductorMessages.Text(
                    "turn.warning.upstream.binding.phase.unread#declared",
                    ("phase", source.PhaseNumber),
                    ("failure", ex.Message))
                : ConductorMessages.Text(
                    "turn.warning.upstream.binding.phase.unread#previous",
                    ("phase", source.PhaseNumber),
                    ("failure", ex.Message)));
            return (null, source);
        }
    }
}
