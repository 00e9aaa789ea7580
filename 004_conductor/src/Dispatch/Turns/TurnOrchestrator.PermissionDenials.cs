namespace PriroTec.Conductor.Dispatch.Turns;

using System.Security.Cryptography;
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

public sealed partial class TurnOrchestrator
{
    public async Task<TurnPermissionDenialReport> ReadPermissionDenialsAsync(int? turns, CancellationToken ct)
    {
        int limit = turns ?? DenialsDefaultTurns;
        if (limit < 1 || limit > 100)
        {
            throw ConductorException.Rejected("turn.denials.turns.invalid",
                ConductorMessages.Text("turn.denials.turns.invalid",
                    ("turns", limit), ("max", 100)));
        }

        (IReadOnlyList<TurnView> views, _, IReadOnlyList<CodedText> notes, _)
            = await _sessionHost.ReadRosterCodedAsync(true, ct);
        // Every measured lane turn by the envelope's own start time. The requested
        // evidence window, not a ledger of every denial the dormitory has witnessed.
        List<TurnView> laneTurns = views
            .Where((TurnView v) => v.Lane is not null)
            .OrderByDescending((TurnView v) => v.StartedAt)
            .Take(limit)
            .ToList();

        // The proof comes from the event tape (the content-free kinds projection), not from any
        // transcript body: no text is read or returned for a denial.
        List<string> unreadable = new List<string>();
        List<(TurnView view, TurnEvent evt)> denials = new List<(TurnView view, TurnEvent evt)>();
        foreach (TurnView view in laneTurns)
        {
            TurnTranscriptLoad transcript = await _sessionHost.LoadTranscriptAsync(
                view.Id, view.SessionId, view.Cwd, view.Lane, view.Target, ct);
            if (transcript.Reading.Status != "read")
            {
                unreadable.Add($"{view.Id} ({view.Lane}): {transcript.Reading.Status} {transcript.Reading.Failure}".TrimEnd());
                continue;
            }
            string? unproduced = transcript.Digest.Unproduced("permission-denial");
            if (unproduced is not null)
            {
                unreadable.Add($"{view.Id} ({view.Lane}): unmeasured {unproduced}");
                continue;
            }
            denials.AddRange(transcript.Digest.Events.Events
                .Where((TurnEvent e) => e.Kind == "permission-denial")
                .Select((TurnEvent e) => (view, e)));
        }

        var entries = _ledger.FindMany(laneTurns.Select((TurnView v) => v.Id));
        string[] layerPaths = _sessionHost
            .ProjectClaudeDirectories("selected")
            .Select((string directory) => Path.Combine(directory, "settings.json"))
            .ToArray();
        Dictionary<(string Path, string Rule), TurnPermissionRuleCheck.Diagnosis> effective = new Dictionary<(string Path, string Rule), TurnPermissionRuleCheck.Diagnosis>();

        // Denials with the same rule, class, layer and verdict fold into one counted row.
        // Each row samples up to five distinct turn ids.
        IReadOnlyList<TurnPermissionDenialItem> items = denials
            .Select((((TurnView view, TurnEvent evt) d) => new
            {
                d.view,
                d.evt,
                Suggestion = new TurnPermissionRuleCheck.Suggestion(d.evt),
                Layer = TurnPermissionRuleCheck.DenialLayer(Directory.GetParent(d.view.Cwd)?.FullName),
            }))
            .Select(d => new
            {
                d.view,
                d.evt,
                d.Suggestion,
                Diagnosis = effective.TryGetValue((d.Layer, d.Suggestion.Rule ?? ""), out var cached)
                    ? cached
                    : (effective[(d.Layer, d.Suggestion.Rule ?? "")] =
                        TurnPermissionRuleCheck.Diagnose(layerPaths, d.Suggestion.Rule ?? "")),
            })
            .Select(d => new
            {
                d.view, d.evt, d.Suggestion, d.Diagnosis,
                key = (rule: d.Suggestion.Rule ?? d.evt.Tool ?? "olculemedi",
                       klass: d.Suggestion.Class,
                       layer: d.Diagnosis.Layer,
                       verdict: d.Diagnosis.Verdict.ToString()),
            })
            .GroupBy(d => d.key)
            .Select(g =>
            {
                var last = g.OrderByDescending(d => d.evt.Timestamp, StringComparer.Ordinal).First();
                return new TurnPermissionDenialItem(
                    last.Suggestion.Rule,
                    g.Key.klass,
                    last.Suggestion.NoteText.Code,
                    last.Suggestion.NoteText.Params,
                    last.evt.Tool,
                    g.Count(),
                    g.Select((d) => d.view.Id).Distinct(StringComparer.Ordinal).Take(5).ToList(),
                    last.evt.Timestamp,
                    last.evt.Subject,
                    g.Key.layer,
                    g.Key.verdict);
            })
            .OrderByDescending((TurnPermissionDenialItem i) => i.Count)
            .ThenByDescending((TurnPermissionDenialItem i) => i.LastAt, StringComparer.Ordinal)
            .ToList();

        List<CodedText> noteResidue = new List<CodedText>(notes);
        if (unreadable.Count > 0)
        {
            noteResidue.Add(CodedText.Of("turn.denials.report.unreadable",
                ConductorMessages.Text("turn.denials.report.unreadable", ("count", unreadable.Count)),
                ("count", unreadable.Count)));
        }
        if (laneTurns.Count == 0)
        {
            noteResidue.Add(CodedText.Of("turn.denials.report.no.lane.turns",
                ConductorMessages.Text("turn.denials.report.no.lane.turns")));
        }
        return new TurnPermissionDenialReport(laneTurns.Count, unreadable, denials.Count, items,
                        noteResidue.Select((n) => n.Text).ToList())
        { NoteParts = noteResidue.Select((n) => n.Part("notes")).ToList() };
    }

#if SECOND_COPY // derlenen: ReadTurnEventsAsync
    public async Task<TurnEventPage> ReadEvents(string turnId,
                                                 IEnumerable<string>? kinds,
                                                 int? limit,
                                                 int? cursor,
                                                 CancellationToken ct)
    {
        TurnView view = await _clients.ReadBoundTurnViewAsync(turnId, ct);
        TurnTranscriptLoad loaded = await _clients.LoadTranscriptAsync(
            view.Id, view.SessionId, view.Cwd, view.Lane, view.Target, ct,
            TurnEventExtraction.Kinds(kinds, limit, cursor));
        return TurnEventExtraction.Page(loaded.Digest, loaded.ChunkOrder);
    }
#endif

    /// <summary>Roster plus open orders folded into per-lane occupancy; a partially read
    /// roster is reported as a warning and the occupancy is marked incomplete.</summary>
    public async Task<IReadOnlyList<TurnLaneOccupant>> ReadSeatOccupantsAsync(List<string> warnings, CancellationToken ct)
    {
        (IReadOnlyList<TurnView> views, _, IReadOnlyList<string> unreadErrors, _)
            = await _sessionHost.ReadRosterAsync(false, ct);
        if (unreadErrors.Count > 0)
        {
            warnings.Add(ConductorMessages.Text("turn.warning.dispatch.seat.occupancy.partial",
                ("unread", unreadErrors.Count)));
        }
        return TurnLaneOccupancy.Of(views, _ledger.ListOpen(), unreadErrors.Count == 0);
    }

    async Task<(bool? Clear, TurnBindingSource Source)> ReadPreviousPhaseBindingAsync(PhaseDetail target,
                                                                            int taskNumber,
                                                                            int phaseNumber,
                                                                            IReadOnlyList<PhaseSummary>? phases,
                                                                            string? listFailure,
                                                                            List<string> preflight,
                                                                            List<string> warnings,
                                                                            CancellationToken ct)
    {
        PhaseSummary? phase = phases?.FirstOrDefault((PhaseSummary p) => p.Number == phaseNumber);
        if (target.UpstreamBinding is not UpstreamBindingReport upstream)
        {
            warnings.Add(ConductorMessages.Text("turn.warning.upstream.binding.field.missing"));
            return await ReadBoundPhaseBindingAsync(
                taskNumber, phaseNumber, phase, phases, listFailure, preflight, warnings, ct);
        }

        if (upstream.Bound is null)
        {
            if (phaseNumber <= 1 && phase is not null && phase.DependsOn is null)
            {
                preflight.Add(ConductorMessages.Text("turn.preflight.binding#first.phase",
                    ("phase", phaseNumber)));
                return (false, null!);
            }

            warnings.Add(ConductorMessages.Text("turn.warning.upstream.binding.unresolved",
                ("phase", phaseNumber)));
            preflight.Add(ConductorMessages.Text("turn.preflight.binding#unresolved"));
            return (null, null!);
        }

        PhaseUpstreamBinding bound = upstream.Bound;
        if (bound.Source is not ("depends_on" or "previous"))
        {
            warnings.Add(ConductorMessages.Text("turn.warning.upstream.binding.source.unknown",
                ("source", bound.Source)));
            return await ReadBoundPhaseBindingAsync(
                taskNumber, phaseNumber, phase, phases, listFailure, preflight, warnings, ct);
        }

        bool declared = bound.Source == "depends_on";
        preflight.Add(ConductorMessages.Text(declared
            ? "turn.preflight.binding#declared"
            : "turn.preflight.binding#previous",
            ("phase", bound.PhaseNumber)));
        return (bound.HasBinding, new TurnBindingSource(
            bound.PhaseNumber, declared, InTargetRecord: true));
    }
}
