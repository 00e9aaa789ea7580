/*
 * Exposes the turn family as MCP tools: each public method is a thin adapter that turns snake_case
 * tool arguments into a request, hands it to one of three collaborators, and passes the result
 * through a TurnMcpResponses mapping before returning it. Tools addressed by task ref (accept,
 * gate read and rerun, dispatch, take-over) first resolve the ref into a task number through the
 * task server client. Turn-addressed tools (birth, close, events, revive) and the issue and roster
 * tools pass their identifiers straight through. The class holds no mutable state; the only order
 * the methods keep is resolve first, then call the service, then map.
 */
using System.ComponentModel;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Turns;
using ModelContextProtocol.Server;

namespace PriroTec.Conductor.Mcp;

/// <summary>
/// MCP tools of the dispatch turn family: dispatching phase and issue turns, reading the birth verdict,
/// the roster, closing, events, revive, take-over and acceptance of a phase's output.
/// </summary>
[McpServerToolType]
public class TurnTools
{
    /// <summary>
    /// Receives dispatch, roster, close, events, revive and take-over calls; it is the collaborator
    /// behind every tool except the three accept-family ones.
    /// </summary>
    readonly TurnOrchestrator _orchestrator;
    /// <summary>
    /// Used only by accept_turn; the merge and its evidence checks happen behind this service, not
    /// in this class.
    /// </summary>
    readonly TurnAcceptService _accept;
    /// <summary>
    /// Serves the two gate tools, read_accept_gate and rerun_accept_gate, which both work on the
    /// acceptance record that accept_turn leaves.
    /// </summary>
    readonly TurnAcceptGate _acceptGate;
    /// <summary>
    /// Used only to resolve task refs: through TaskRefInput for phase-addressed tools, and directly
    /// through ListPhasesAsync when take_over_turns needs a phase number to address a whole task.
    /// </summary>
    readonly ITaskServerClient _taskServer;

    /// <summary>
    /// Shared parameter text for every task_ref argument in this class; the two gate tools append a
    /// sentence to it, so edits here change the documentation of several tools at once.
    /// </summary>
    internal const string TaskRefDescription =
        "Canonical task ref (e.g. 'ABC-7'); copy it VERBATIM from the task_ref field of a read surface, " +
        "do not construct it. Resolved by agent-ops; in a prefixed project a bare number is rejected " +
        "(task.ref.bare.number), in a project without a prefix the legacy number is valid.";

    /// <summary>
    /// All four collaborators arrive through the constructor and are only stored; the type carries
    /// no other setup, so a tool call's behavior depends entirely on these instances.
    /// </summary>
    public TurnTools(
        TurnOrchestrator orchestrator, TurnAcceptService accept, TurnAcceptGate acceptGate, ITaskServerClient taskServer)
    {
        _orchestrator = orchestrator;
        _accept = accept;
        _acceptGate = acceptGate;
        _taskServer = taskServer;
    }

    /// <summary>A phase addressed by task ref and phase number: the ref is resolved to the task number.</summary>
    async Task<int> ResolveTaskAsync(string taskRef, int phaseNumber, CancellationToken cancellationToken)
    {
        // The phase number travels with the ref because the resolver takes a task-plus-phase
        // address; the phase itself is not checked here.
        var addr = await TaskRefInput.ResolveTaskRefAsync(_taskServer, taskRef, phaseNumber, cancellationToken);
        // Only the numeric task is kept, because the phase-addressed request types take a task
        // number and the caller's phase_number, not the resolved address.
        return addr.TaskNumber;
    }

    /// <summary>
    /// Public so the tool name can be referenced as a constant; the attribute on TakeOverTurnsAsync
    /// uses it instead of a literal, keeping the registered name and any references in step.
    /// </summary>
    public const string TakeOverTurnsName = "take_over_turns";

    /// <summary>
    /// The Description text is what MCP clients read as the tool's contract, and
    /// UseStructuredContent makes the SDK return the report as structured output rather than plain
    /// text, so renaming report members changes what callers receive.
    /// </summary>
    [McpServerTool(Name = "accept_turn", UseStructuredContent = true),
     Description(
         "Moves the output of an ACCEPTED phase to the main checkout: re-reads the phase, resolves the acceptance\n" +
         "evidence, merges the accepted commit with --no-ff into the branch standing there, aligns every prepare-* lane\n" +
         "of the same app with ff-only, and reports.\n" +
         "NO JUDGMENT HERE: the tool does NOT ask or answer \"was this work accepted\"; it reads the answer ALREADY given in\n" +
         "the record -- a review verdict (pass|warning), a checkpoint approval or a human principal's closure, returned\n" +
         "in accepted_via. The producer moving its own phase to done is NOT acceptance; without evidence nothing is\n" +
         "merged (turn.accept.phase.not.accepted).\n" +
         "Only task + phase are asked: the lane branch is resolved from the phase's git_commit, and the ACCEPTED COMMIT\n" +
         "moves, not the branch HEAD.\n" +
         "Permission: coordinator (same gate as dispatch_turn, rejection codes turn.accept.actor.*).\n" +
         "The gates before the merge (expected branch, origin, ancestor, always-loaded surface, conflict) reject with a\n" +
         "code whose message names the cause and the remedy; the lane and the phase record do not change. The conflict\n" +
         "and surface rejections name a RESOLUTION PATH that keeps every depends_on: follow it. NO push -- the outward\n" +
         "step stays with the user.\n" +
         "carried_by_phase DECLARES a carry missing from the resolution ledger (the work was rewritten by hand in another\n" +
         "accepted phase); Conductor measures the containment, records it and merges nothing.\n" +
         "THE BUILD GATE DOES NOT WAIT: the response returns build_gate.outcome=Pending + job ids; read the verdict with\n" +
         "read_accept_gate.\n" +
         "Examples: task_ref='ABC-7', phase_number=2.\n" +
         "Usage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, section family-accept (lock order,\n" +
         "origin, ancestor and surface gates, hold and evidence branch cleanup, merge identity).\n" +
         "Do NOT call it to decide or record an acceptance: the verdict is recorded first with agent-ops mark_review (review),\n" +
         "a checkpoint approval or a human closure; this tool only reads it.")]
    public async Task<AcceptTurnReport> AcceptTurnAsync(
        [Description(TaskRefDescription)] string task_ref,
        [Description("Number of the accepted phase. The git_commit in the phase record is moved; the lane branch is resolved from it.")] int phase_number,
        [Description("OPTIONAL: the accepted phase of the same task whose change, already on the target branch, carried this phase's work WITHOUT a resolution ledger record (turn.dispatch.dependency.not.merged names it). Measured, never trusted: an uncontained change is rejected.")] int? carried_by_phase = null,
        CancellationToken cancellationToken = default)
    {
        // Resolution is awaited before the request is built, so the accept service only ever sees
        // a numeric task, never the raw ref; e.g. task_ref 'ABC-7' with phase_number 2 yields that
        // task's number paired with phase 2.
        var taskNumber = await ResolveTaskAsync(task_ref, phase_number, cancellationToken);
        // carried_by_phase stays null when the caller omits it, so the service receives "no carry
        // declared" rather than a phase number such as zero.
        var report = await _accept.AcceptTurnAsync(new AcceptTurnRequest(taskNumber, phase_number, carried_by_phase), cancellationToken);
        // The service report is passed through the Accept mapping rather than returned as is; the
        // tool's declared return type is the same AcceptTurnReport, so the mapping decides the
        // final shape callers see.
        return TurnMcpResponses.Accept(report);
    }

    [McpServerTool(Name = "read_accept_gate", UseStructuredContent = true),
     Description(
         "Reads the VERDICT of accept_turn's build gate for the phase's LATEST acceptance, built from three\n" +
         "measurements: producer (the phase's commit), baseline (HEAD before merge), result (merge commit).\n" +
         "outcome: Pending (NO verdict yet) | Passed | Failed | Error (unmeasured, does NOT mean red) | Skipped;\n" +
         "attribution says where a red comes from (gecti | etkilesim | uretici-kirmizi | taban-kirmizi | kararsiz |\n" +
         "olculemedi). Step outputs and test counts are in the job records: read_build_result with producer_job_id /\n" +
         "baseline_job_id / result_job_id.\n" +
         "THE LATEST ACCEPTANCE IS VERIFIED AGAINST GIT: turn.accept.gate.record.missing when no measurement record\n" +
         "belongs to it, turn.accept.gate.latest.unverified when its merge is unreadable.\n" +
         "Permission: coordinator (same gate as accept_turn). READ-ONLY: starts no job, does not wait.\n" +
         "Examples: task_ref='ABC-7', phase_number=2.\n" +
         "Usage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, section family-accept-gate\n" +
         "(outcome and attribution values).\n" +
         "Do NOT use this tool as a wait loop: if Pending, read once after the job's own duration.\n" +
         "Do NOT call accept_turn again to re-measure: an unmeasured gate (Error, olculemedi) is re-run with\n" +
         "rerun_accept_gate once its cause is removed.")]
    public async Task<AcceptGateReading> ReadAcceptGateAsync(
        [Description(TaskRefDescription + " The ref given to accept_turn.")] string task_ref,
        [Description("Number of the accepted phase (as given to accept_turn)")] int phase_number,
        CancellationToken cancellationToken = default)
    {
        // The same phase-addressed resolution as accept_turn, so a ref that works for accept_turn
        // addresses the same task here.
        var taskNumber = await ResolveTaskAsync(task_ref, phase_number, cancellationToken);
        // Read-only path: the gate service receives only task number and phase, and this method
        // adds no waiting or retry of its own.
        var reading = await _acceptGate.ReadAcceptGateAsync(new ReadAcceptGateRequest(taskNumber, phase_number), cancellationToken);
        // Mapped through GateReading before returning, like the other tools, so the MCP response
        // never carries the gate service's object unmapped.
        return TurnMcpResponses.GateReading(reading);
    }

    [McpServerTool(Name = "rerun_accept_gate", UseStructuredContent = true),
     Description(
         "Re-runs an UNMEASURED acceptance gate (read_accept_gate: outcome=Error, attribution=olculemedi) for the SAME\n" +
         "acceptance. Use it when the gate failed on an instrument/condition error and the cause was removed (e.g. a fix\n" +
         "was deployed); calling accept_turn again returns \"already an ancestor -> Skipped\" and no measurement runs.\n" +
         "SAME IDENTITY: the read is the same as read_accept_gate (the phase's newest acceptance record, the latest\n" +
         "acceptance verified against git). The commits of the three legs and the change range come from that record --\n" +
         "no new plan is derived, HEAD is not read. A measured leg (passed or subject red) is not re-run, its job is\n" +
         "carried as is (carried_stages); an unmeasured leg is queued as a new job (rerun_stages). A new acceptance record\n" +
         "is written, the old one is NOT deleted; read_accept_gate reads the new record from then on.\n" +
         "DOES NOT WAIT: the response mostly returns build_gate.outcome=Pending + job ids; read the verdict with\n" +
         "read_accept_gate.\n" +
         "REJECTIONS: turn.accept.gate.rerun.measured (Passed / Failed / taban-kirmizi / kararsiz: a measured verdict is\n" +
         "not changed by a re-run) | turn.accept.gate.rerun.pending (measurement running) | turn.accept.gate.rerun.skipped\n" +
         "(no recorded plan) | turn.accept.gate.rerun.legacy (acceptance from before three-leg records, no record) |\n" +
         "turn.accept.gate.rerun.unanchored (the unmeasured leg's commit is not in the record) |\n" +
         "turn.accept.gate.rerun.root.unmeasured | turn.accept.gate.rerun.record.failed; read_accept_gate's\n" +
         "turn.accept.gate.record.missing / turn.accept.gate.latest.unverified / turn.accept.gate.not.found codes apply\n" +
         "here too.\n" +
         "Permission: coordinator (same gate as accept_turn). There is NO automatic retry: every run is an explicit request.\n" +
         "Examples: task_ref='ABC-7', phase_number=1.\n" +
         "Do NOT call it on an Error whose cause was not removed: the instrument gives the same result with the same setup.\n" +
         "Do NOT call it on a Passed/Failed gate \"to try once more\" -- the rejection is teaching.")]
    public async Task<AcceptGateRerunReport> RerunAcceptGateAsync(
        [Description(TaskRefDescription + " The ref given to accept_turn.")] string task_ref,
        [Description("Number of the accepted phase (as given to accept_turn)")] int phase_number,
        CancellationToken cancellationToken = default)
    {
        // Resolves the ref exactly as read_accept_gate does; both tools therefore address the same
        // acceptance record for the same task_ref and phase_number.
        var taskNumber = await ResolveTaskAsync(task_ref, phase_number, cancellationToken);
        // The request carries only task and phase; which legs are carried or queued again is left
        // entirely to the gate service.
        var report = await _acceptGate.RerunAcceptGateAsync(new RerunAcceptGateRequest(taskNumber, phase_number), cancellationToken);
        // Mapped through GateRerun; the rerun report and the reading use different mappers because
        // the two are different result types.
        return TurnMcpResponses.GateRerun(report);
    }

    [McpServerTool(Name = "dispatch_turn", UseStructuredContent = true),
     Description(
         "Dispatches a coordination turn for a task phase to a role's lane: refreshes the lane, puts it on the phase's\nbase, writes the turn ledger row and opens the background session. Birth is NOT observed in this call:\nbirth.outcome returns pending; read the verdict with read_turn_birth(dispatch_id). dispatch_id is the permanent\nturn address, the roster turn_id is stamped at birth.\nPermission: coordinator (turn.dispatch.actor.* on a missing or ambiguous role).\nCONDUCTOR SELECTS OR OPENS THE SEAT from the phase (role, kind, area, occupancy;\nin verify the producer's seat is not a candidate); there is no seat parameter. A tree held by an open turn\nrejects with turn.lane.busy.\nEvery rejection names its cause and remedy; a rejected dispatch records nothing. intent=verify does not wait\nfor the evidence job (outcome awaiting-build). Do NOT remove a depends_on to pass\nturn.dispatch.dependency.not.merged: follow its remedy, it keeps the dependency.\nThe response names allowed_tools / disallowed_tools (fail-closed), refreshed (the lane base), preflight (the\ndependency chain), lane_selection, return_journal_channel (read it before closing the turn) and wait_command\n(start it as its reason says).\nExamples: task_ref='ABC-7', phase_number=3, intent='do', return_address='<coordinator-name>'.\nUsage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, sections family-dispatch,\nfamily-lane, family-birth, family-allowed-tools, family-phase-area, family-resolution, turn-skill-exclusion,\nfamily-roster (stale_coordinator_turns).\nDo NOT dispatch to continue in the same tree: that is revive_turn(turn_id).\nDo NOT call read_readiness to pick a seat first: dispatch runs the readiness subset itself and lists every\nfailing item in one rejection (turn.dispatch.not.ready).\nDo NOT read birth.outcome='pending' as \"turn born\".\nDo NOT skip warnings and hints in the response: a permission mode that is not fail-closed and a filled\narea_choice.journal_entry are announced only there.")]
    public async Task<DispatchTurnReport> DispatchTurnAsync(
        [Description(TaskRefDescription)] string task_ref,
        [Description("Phase number")] int phase_number,
        [Description("Turn intent: do | verify. verify closes the 'expects' slot (an over-steered review stops being a review) and narrows pre-approval: no code-tree writes (Edit/Write/git commit), only the sandbox job folder; a verifying turn produces nothing.")] string intent,
        [Description("Facts NOT reachable from the phase; at most 3 items, one line each. An array (a single string is accepted and split into lines). Exceeding the cap means the phase record is stale -- rewrite the brief instead of growing the message.")] string[]? delta = null,
        [Description("Environment fact whose learning produces NO judgment (version behavior, worktree state, tool trap). Saving a turn is a valid reason here, not in delta.")] string? environment = null,
        [Description("Coordinator return address = your CURRENT BARE name (the suffix of 'name [ref]' is stripped). REQUIRED unless disjoint_topology=true: an empty address is not derived. Must be YOUR OWN name: another live session's name is rejected (turn.dispatch.coordinator.caller.mismatch / .unmeasured).")] string? return_address = null,
        [Description("Refresh the lane before the turn (default true): closes stale code, profile and PAT together. false refreshes only if the lane's profile stamp differs from the turn's (turn.lane.dirty on a dirty tree). The fresh base runs regardless.")] bool refresh = true,
        [Description("DISJOINT TOPOLOGY declaration: lane and coordinator share no peer registry, so there is no message leg; no address is resolved and no wait command is built. The agent returns with the lane return signal. Not allowed together with return_address.")] bool disjoint_topology = false,
        [Description("OPTIONAL phase area: the area key in the map ('deployment', 'conductor/service'), ONLY when the default resolution is wrong or ambiguous (the rejection carries the call). ONE CHOICE PER PHASE: the first valid value is recorded; a different one is turn.phase.area.given.conflict.")] string? area = null,
        [Description("OPTIONAL, intent=do only: the ACCEPTED phase of the same task whose commit accept_turn could not carry (turn.accept.merge.conflict names the call). Its change lands uncommitted on the lane's main tip; resolve, commit with this phase's prefix. Recorded once per phase (turn.resolution.phase.rebound).")] int? resolves_phase = null,
        [Description("OPTIONAL skill names left out of the lane's resolved profile, MEASUREMENT TURNS ONLY: intent=do with skill_exclusion_measurement=true (otherwise turn.skill.exclusion.unmarked / .verify). A name not in the resolved profile fails the prepare step.")] string[]? exclude_skills = null,
        [Description("Measurement mark: declares the turn a measurement turn. Required for exclude_skills; without a list it records a full-profile measurement turn (control arm). The ledger row and skill_exclusion in list_turns / read_turn_birth carry the mark.")] bool skill_exclusion_measurement = false,
        [Description("OPTIONAL, intent=do: why the work moves to this lane when the in-progress phase is held by another root (turn.dispatch.phase.held). Conductor calls take_over_phase with the lane PAT before launch; its rejection stops the dispatch. Written to the task history, ASCII in a tr project.")] string? take_over_reason = null,
        CancellationToken cancellationToken = default)
    {
        // Ref resolution happens before anything else, so a ref that does not resolve never
        // reaches the orchestrator.
        var taskNumber = await ResolveTaskAsync(task_ref, phase_number, cancellationToken);
        // The request is built positionally from thirteen values, several of them adjacent strings
        // or nullable strings (intent, environment, return_address, area, take_over_reason); if
        // DispatchTurnRequest's parameter order changes, this argument list must change with it or
        // values would land in the wrong fields without a type error.
        var report = await _orchestrator.DispatchTurnAsync(new DispatchTurnRequest(
            taskNumber, phase_number, intent, delta, environment, return_address, refresh, disjoint_topology, area, resolves_phase,
            exclude_skills, skill_exclusion_measurement, take_over_reason), cancellationToken);
        // The orchestrator's report goes through the Dispatch mapping, the same pattern as every
        // other tool here except take_over_turns.
        return TurnMcpResponses.Dispatch(report);
    }

    [McpServerTool(Name = "read_turn_birth", UseStructuredContent = true),
     Description(
         "Reads the BIRTH and DELIVERY verdict of a turn opened by dispatch_turn or dispatch_issue_turn from its ledger\nrow; the dispatch call itself returns at once with birth.outcome=pending. Values: awaiting-build | pending |\nborn | born-idle | not-confirmed | ambiguous | launch-failed. pending and awaiting-build carry NO verdict yet\nand are never born; not-confirmed does NOT mean \"not opened\". The note field gives the reason, skill_evidence\nthe skill set the turn ran with.\nBoth identities address the row: dispatch_id always, the roster turn_id after the birth stamp.\nPermission: coordinator (same gate as dispatch_turn). READ-ONLY: it starts no observation and does not wait.\nExample: dispatch_id='dt-6f1c2a30-9d4b-4a11-8c5e-2b7d0f9e4a13'.\nUsage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, section family-birth (value\nmeanings, cancel windows of close_turn(dispatch_id), the two identities, skill_evidence).\nDo NOT use this tool as a wait loop: if pending, read once after the polling window; if awaiting-build, once\nafter the job's own duration.\nDo NOT read a born turn's transcript or roster state here: events are read_turn_events,\nthe roster distinction is list_turns.")]
    public TurnBirthReading ReadTurnBirth(
        [Description("The turn's dispatch identity (the dispatch_id field of the dispatch_turn response); after the birth stamp the roster short id is accepted too.")] string dispatch_id)
    {
        // Synchronous and without ref resolution: the dispatch_id or roster short id goes
        // unchanged to the orchestrator, which returns the row reading together with a
        // knownToTasks flag.
        var (reading, knownToTasks) = _orchestrator.ReadTurnBirthRow(dispatch_id);
        // Both tuple parts go to the Birth mapping, so the response can reflect whether the turn
        // is known to tasks in addition to the row itself.
        return TurnMcpResponses.Birth(reading, knownToTasks);
    }

    [McpServerTool(Name = "dispatch_issue_turn", UseStructuredContent = true),
     Description(
         "Dispatches a turn to an analyst seat for an issue work that is ALREADY OPEN. This tool does NOT open the work and\nWRITES nothing to the issue: open the work with open_issue_work before dispatching and pass the number from its\nresponse as work_ordinal. The analyst does not open the work, it works on an opened one.\nPermission: the same role gate as dispatch_turn.\nTHE STAGE IS NOT A PARAMETER: intake or acceptance is read from the work record and selects the profile. Every\nstage is read-only for files (no writes or commits), agent-ops MCP available.\nConductor selects or opens the analyst seat the same way as dispatch_turn; seat preparation, turn.lane.busy,\nthe return address gates and the birth verdict (read_turn_birth(dispatch_id)) are the same too. The work gates\nreject with turn.issue.* codes before the tree is touched; one open turn per issue (turn.issue.busy).\nRETURN: the agent writes the result to the WORK's journal and returns with the lane return signal;\nreturn_journal_channel names that journal: read it before closing the turn. wait_command is in the response.\nExample: project='prirotec', app='conductor', issue_ref='AIT-I-34', work_ordinal=2,\nreturn_address='<coordinator-name>'.\nUsage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, section family-issue (stage and\nprofile, tree refresh, message, return journal, closing and identity revocation).\nDo NOT call this tool before opening the work; the first read returns turn.issue.work.not.found.\nDo NOT use it for phase work: a turn for a phase is dispatched with dispatch_turn.")]
    public async Task<DispatchIssueTurnReport> DispatchIssueTurnAsync(
        [Description("The issue's project")] string project,
        [Description("The issue turn's app: the seat area is {app}/* and the working tree is project + app + seat. Empty = the project-level '~' seat.")] string app,
        [Description("Issue address, e.g. 'AIT-I-34'. The canonical form is read from the server.")] string issue_ref,
        [Description("Number of the open work (the ordinal in the response that opened the work)")] int work_ordinal,
        [Description("Facts NOT reachable from the work record; at most 3 items, one line each.")] string[]? delta = null,
        [Description("Environment fact that produces no judgment (version behavior, tool trap).")] string? environment = null,
        [Description("Coordinator return address = current bare name. REQUIRED unless a disjoint topology is declared; the tool does not derive an address. Same caller identity gate as dispatch_turn: another live session's name is rejected (turn.dispatch.coordinator.caller.mismatch / .unmeasured).")] string? return_address = null,
        [Description("Disjoint topology declaration: no message leg and no wait command; the agent returns with the lane return signal and the content is in the work record. Not allowed together with return_address.")] bool disjoint_topology = false,
        CancellationToken cancellationToken = default)
    {
        // No task server lookup here: issue turns are addressed by project, app, issue ref and
        // work ordinal, and all of them are passed as given, including an empty app for the
        // project-level seat.
        var report = await _orchestrator.DispatchIssueTurnAsync(
            new DispatchIssueTurnRequest(project, app, issue_ref, work_ordinal, delta, environment, return_address, disjoint_topology),
            cancellationToken);
        // Issue dispatch has its own mapper, separate from Dispatch, because the orchestrator
        // returns a different report type for issue turns.
        return TurnMcpResponses.IssueDispatch(report);
    }

    [McpServerTool(Name = "list_turns", UseStructuredContent = true),
     Description(
         "Roster of open turns -- each row returns a DISTINCTION, NOT the raw status: running | awaiting-local-prompt |\nawaiting-input | awaiting-coordinator | idle | cooled | awaiting-build | awaiting-birth. The distinguishing\nfact is HOST PRESENCE; the raw 'blocked' value covers several different cases.\nRows also carry the return address and its liveness (coordinator_address, coordinator_liveness: canli |\ncanli-ad-degisti | defterde-yok | olculemedi; olculemedi = a ledger was unreadable, NOT absence),\nlane_conflicts (one seat = one turn at a time, the same set as turn.lane.busy), return_delivery and lane_build\non awaiting-coordinator rows, profile_evidence / skill_evidence and return_signals: the turn's UNREAD lane\nreturn signals (finished | blocked). Reading the list does NOT mark a signal read: mark each with\nack_turn_signals(signal_ids) after reading the record it points to.\nWith coordinator=<your current name> only your turns return and wait_command is filled; read the resolution\narm from coordinator_resolution_code -- an unresolved name returns an empty list that does NOT mean \"no turn\".\nhanded_over_turns: your open turns another coordinator took over (new owner, time, reason).\nBy default cooled rows of the last 24 hours are returned; cooled_window.hidden counts the rest.\nHints in the response name the next step when a row's state needs one.\nExamples: lane='governance'; include_completed=true (adds completed sessions); coordinator='planner-27' (your\nturns by your current name); cooled_all=true (adds old cooled rows).\nUsage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, sections family-roster\n(distinction values, coordinator liveness, return_delivery, lane_build, lane_conflicts, return_signals) and\nfamily-coordinator-query.\nDo NOT close or message a session judged from the raw status: read its distinction first.\nThis tool only reads: a turn is closed with close_turn, a closed session comes back with revive_turn.")]
    public async Task<TurnRosterReport> ListTurnsAsync(
        [Description("Lane filter (seat name -- NOT necessarily a role slug). Empty = all lanes.")] string? lane = null,
        [Description("Add completed sessions to the list (claude agents --all).")] bool include_completed = false,
        [Description("MY OWN TURNS filter: your dispatch_turn return_address (CURRENT BARE name, 'name [ref]' suffix stripped). Resolved to your sessionId, so a renamed process keeps its turns; a name mapping to more than one identity is rejected (turn.coordinator.query.ambiguous). Empty = whole roster.")] string? coordinator = null,
        [Description("Remove the cooled window: cooled rows older than 24 hours are returned too. Default false.")] bool cooled_all = false,
        CancellationToken cancellationToken = default)
    {
        // cooled_all selects the cooled window: false passes 24 and true passes null, which
        // removes the cutoff; e.g. with the default false a cooled row from 30 hours ago is held
        // back, with true it is returned.
        var report = await _orchestrator.ListTurnsAsync(lane, include_completed, coordinator, cancellationToken,
            cooledOlderThanHours: cooled_all ? null : 24);
        // The roster report is mapped before returning; the orchestrator receives the filters
        // unchanged, including an empty lane or coordinator.
        return TurnMcpResponses.Roster(report);
    }

    [McpServerTool(Name = "close_turn", UseStructuredContent = true),
     Description(
         "Closes a turn: HARVEST first, then stop. The conversation is KEPT -- a closed session comes back with\nrevive_turn.\nADDRESS: the roster short id or the dispatch_id returned by dispatch_turn. An unborn row (cancelled dispatch,\nno birth stamp) closes only by dispatch_id and the close is only a ledger stamp; closing an unborn turn\ncancels it and the birth note says what happened (read_turn_birth).\nPROTECTION: a session with a live host is NOT closed by default (turn.close.host.alive) -- closing an agent\nthat waits for an answer loses the turn silently. A turn that has finished (last lane return signal finished,\nor its return delivered or journaled) closes without force; the rejection names the condition that did not\nhold. force=true records a deliberate close.\nA turn whose process died closes too: what could not be harvested or stopped is named in harvest_failure /\nstop_failure.\nThe response carries the event summary (counts per class, last_stop_reason, last problem events, read_with\nfor read_turn_events), harvest_source, standing and usage (token rows per source x model; null is NOT 0).\nExamples: turn_id='9bcccf83'; turn_id='9bcccf83', force=true; turn_id='dt-6f0c...' (close an unborn row).\nUsage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, sections family-close (exemption\narms, dead process, unborn and not-in-roster rows, send classes) and family-birth (cancel windows).\nDo NOT assume abandoned from the roster's 'blocked' value -- read the list_turns distinction first.\nDo NOT read an empty harvest as \"there was no output\": harvest_source and harvest_failure tell them apart.")]
    public async Task<CloseTurnReport> CloseTurnAsync(
        [Description("The turn's address: the roster short id (claude agents list) or the dispatch_id returned by dispatch_turn.\nOn an unborn row ONLY dispatch_id works -- the roster id is not stamped yet.")] string turn_id,
        [Description("Deliberately bypass the live-host protection. Records the intent; not needed on an exempt turn. NO effect on\nan unborn row: the protection does not run there (no roster row to measure) and there is no process to stop.")] bool force = false,
        CancellationToken cancellationToken = default)
    {
        // turn_id is passed as given, either a roster short id or a dispatch_id; which kind it is
        // and whether force has any effect are decided in the orchestrator.
        var report = await _orchestrator.CloseTurnAsync(turn_id, force, cancellationToken);
        // Close reports go through their own mapper, keeping the response shape independent of the
        // orchestrator's report type.
        return TurnMcpResponses.Close(report);
    }

    [McpServerTool(Name = "read_turn_events", UseStructuredContent = true),
     Description(
         "Reads CLASSIFIED EVENTS from a turn's transcript, paged and filtered by kind. READ-ONLY: changes no state and\ndoes not close the turn; it also reads a LIVE turn -- the most valuable moment of the events is BEFORE closing.\nClasses: tool-call | tool-error | permission-denial | send-ok | send-failed | send-unmeasured | message-queue |\nturn-end | execution-error. Classification is the tool's computation, NOT a verdict: which class to look at\nis your judgment (kinds).\nTHE WINDOW IS DECLARED: total is counted after the filter and before the window, showing is the returned seq\nrange, next_cursor continues (null = end of the set); counts is unfiltered and seq does not depend on the\nfilter. detail is masked and capped; the full content is in the transcript at the line number.\nExamples: turn_id='9bcccf83'; turn_id='9bcccf83', kinds=['permission-denial','send-failed']; turn_id='9bcccf83',\ncursor=51, limit=50.\nUsage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, section family-events (class set,\nexecution-error, permission denial, send success).\nDo NOT use this endpoint as a polling loop: it is NOT a way to receive messages, the tool does not re-read on its\nown.\nDo NOT read the turn's state from its events: the roster distinction is list_turns,\nthe birth verdict is read_turn_birth; closing the turn is close_turn.")]
    public async Task<TurnEventPage> ReadTurnEventsAsync(
        [Description("Turn id (list_turns / claude agents short id). A turn pruned from the roster is found in the turn ledger.")] string turn_id,
        [Description("Event class filter (array; a single comma-separated string is accepted). Empty = all classes. An unknown class is turn.events.kind.invalid.")] string[]? kinds = null,
        [Description("Continuation cursor: next_cursor of the previous response (seq, inclusive). Empty = from the start.")] int? cursor = null,
        [Description("Window size, 1-100 (default 50). Out of range is turn.events.limit.invalid -- it is not silently capped.")] int? limit = null,
        CancellationToken cancellationToken = default)
    {
        // Filters and paging arguments are forwarded unchecked; limits such as the 1 to 100 window
        // are not enforced at this layer.
        var page = await _orchestrator.ReadTurnEventsAsync(turn_id, kinds, cursor, limit, cancellationToken);
        // The page is mapped through Events, which takes the page object rather than a report.
        return TurnMcpResponses.Events(page);
    }

    [McpServerTool(Name = "revive_turn", UseStructuredContent = true),
     Description(
         "Brings a closed or cooled session back in the SAME tree with a flagless --resume (same id; an extra flag would\nopen a COPY) and delivers message to it VERBATIM; the default revive message goes only if message is empty and\nmessage_source says which one went.\nEvery revive first refreshes the lane identity WITHOUT touching the tree and succeeds only if the message is\nseen delivered in the transcript; otherwise it is rejected with a turn.revive.* code and the ledger row is NOT\nreopened.\nLEDGER ROW: the revive REOPENS the turn's ledger row (dispatch_id) -- the row holds the seat again and\nrequest_build jobs are attributed to the revived turn; close it with close_turn when the work is done.\nwait_command is in the response (same as dispatch_turn).\nExamples: turn_id='0b983e3e'; turn_id='0b983e3e', message='<instruction for the session>'.\nUsage detail: KB domain doc projects/prirotec/conductor/turn-error-codes.md, section family-revive (identity\nrefresh, delivery check, permission mode inheritance).\nDo NOT try to revive a live session (rejection turn.revive.already.live) -- continue it with a message.\nDo NOT force past the turn that holds the tree to revive another one: close it first with close_turn.")]
    public async Task<ReviveTurnReport> ReviveTurnAsync(
        [Description("Turn id (short id in the claude agents list)")] string turn_id,
        [Description("Revive message (delivered to the session, delivery is measured). Empty = the default revive message.")] string? message = null,
        CancellationToken cancellationToken = default)
    {
        // A null or empty message is forwarded as is; this layer does not substitute the default
        // revive message.
        var report = await _orchestrator.ReviveTurnAsync(turn_id, message, cancellationToken);
        // Revive reports are mapped like the other turn tools before being returned.
        return TurnMcpResponses.Revive(report);
    }

    /// <summary>
    /// Registered under the shared constant so the tool name has a single definition.
    /// </summary>
    [McpServerTool(Name = TakeOverTurnsName, UseStructuredContent = true),
     Description(
         "Takes over the OPEN turns of a task: the caller becomes their coordinator. Each open ledger row of the task gets\n"
         + "the caller's current bare name as its return address and the caller's roster identity (sessionId) as its\n"
         + "coordinator identity; the previous coordinator, the reason and the moment are appended to the row's handoff\n"
         + "trail, which is never deleted. After the handoff list_turns(coordinator=<your name>) and the wait command\n"
         + "return these turns, and the task lock counts you as their owner.\n"
         + "coordinator resolves like list_turns(coordinator); an ambiguous or unresolved name writes nothing. If a\n"
         + "previous owner is live or its liveness is unmeasured, reason is required (turn.takeover.reason.required).\n"
         + "RESULT: turns lists every open turn of the task with the previous owner and outcome: taken (rewritten to you) |\n"
         + "already-owned (already your identity, nothing written) | closed (closed between the read and the write, not\n"
         + "handed over). wait_command is your wait command (same as dispatch_turn). Issue-work turns are not bound to a\n"
         + "task and are not taken over.\n"
         + "Permission: coordinator.\n"
         + "Examples: task_ref='ABC-7', coordinator='<your-current-name>'; task_ref='ABC-7',\n"
         + "coordinator='<your-current-name>', reason='<why the live owner hands over>'.\n"
         + "Do NOT take over a live coordinator's turns to work around the task lock: ask that coordinator first; the reason\n"
         + "stays in the ledger.\n"
         + "Do NOT call it to list or read your turns: that is list_turns(coordinator=<your name>); this tool writes the\n"
         + "handoff.")]
    public async Task<TakeOverTurnsReport> TakeOverTurnsAsync(
        [Description(TaskRefDescription)] string task_ref,
        [Description("Your CURRENT BARE coordinator name (the suffix of 'name [ref]' is stripped). Resolved to your roster identity like list_turns(coordinator).")] string coordinator,
        [Description("Reason for the handoff. REQUIRED when a previous owner is live or its liveness is unmeasured; optional when every previous owner is measured absent.")] string? reason = null,
        CancellationToken cancellationToken = default)
    {
        // The tool takes no phase number, so the task is resolved through the any-phase helper
        // below instead of ResolveTaskAsync.
        var addr = await ResolveTaskOfAnyPhaseAsync(task_ref, cancellationToken);
        // Both the task number and the resolved task ref go into the request, and the
        // orchestrator's report is returned directly, without a TurnMcpResponses mapping step.
        return await _orchestrator.TakeOverTurnsAsync(
            new TakeOverTurnsRequest(addr.TaskNumber, addr.TaskRef, coordinator, reason), cancellationToken);
    }

    /// <summary>
    /// A task (not a phase) is addressed here: open turns are bound to tasks through their ledger rows,
    /// so the ref is resolved to its OWNER. The phase number is only an address into the registry — the
    /// smallest listed phase if the task has any, else phase 1.
    /// </summary>
    async Task<ResolvedTaskAddress> ResolveTaskOfAnyPhaseAsync(string taskRef, CancellationToken cancellationToken)
    {
        // A null ref becomes empty and surrounding whitespace is removed before the emptiness
        // test; e.g. '  ABC-7 ' becomes 'ABC-7'.
        var value = (taskRef ?? string.Empty).Trim();
        // An empty ref skips the phase listing and goes straight to resolution with phase 1, so
        // the outcome for an empty ref is whatever the resolver returns for it.
        if (value.Length == 0)
            return await TaskRefInput.ResolveTaskRefAsync(_taskServer, value, 1, cancellationToken);
        // The phases are listed with the trimmed ref so a phase number is known before the ref is
        // resolved into an address.
        var phases = await _taskServer.ListPhasesAsync(value, cancellationToken);
        // The smallest listed phase number is taken, and 1 when the list is empty; e.g. phases
        // numbered 3, 1 and 5 give 1, and phases 2 and 4 give 2.
        var number = phases.Count > 0 ? phases.Min(p => p.Number) : 1;
        // The chosen phase only addresses the registry; take_over_turns uses just the resolved
        // task number and ref.
        return await TaskRefInput.ResolveTaskRefAsync(_taskServer, taskRef, number, cancellationToken);
    }
}
