/*
 * Builds the work overview: a paged list of issue rows and issueless task rows, with each task
 * expanded into its phases and the agents and pending items placed on them. It also collects the
 * leftovers that fit no row, reports how each source read went, and counts rows per filter.
 * Bindings.Of indexes the raw inputs once, and Plan then selects, orders and pages rows from that
 * index for one filter. Build turns the page's tasks into nodes through TaskNode, which records
 * every task-phase pair it lays out in a shared set. Only after that pass can Build tell which
 * agents and pending items stayed unplaced. ViewCounts reruns Plan with the same index once per
 * filter.
 */
using System.Globalization;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Pending;

namespace PriroTec.Conductor.Work;

public static class WorkOverviewProjection
{
    public const string AcceptedVerdict = "accepted";
    public const string DeliveryLink = "delivery";
    public const string RosterWarningsSlot = "rosterWarnings";
    public const string DeliveredProgress = "delivered";

    public static WorkOverview Build(WorkOverviewInputs inputs)
    {
        // The index is computed once here and shared by Plan, the node builders and ViewCounts.
        var index = WorkOverviewProjection.Bindings.Of(inputs);
        var plan = Plan(inputs, index, inputs.Query.Filter);
        // Agents and pending items are keyed by task and phase so TaskNode can hand each phase
        // only its own entries; pairs whose phase was never read are simply never looked up.
        var agentsByPhase = index.Agents.ToLookup(a => (a.TaskNumber, a.PhaseNumber));
        var pendingByPhase = index.PhasePending.ToLookup(p => (p.task, p.phase), p => p.item);
        // TaskNode fills this set as a side effect, so the nodes dictionary must be fully built
        // before the unbound lists below read it.
        var placed = new HashSet<(int, int)>();
        // Only tasks on the current page get nodes; a task without a phase read gets an empty
        // phase list and an absence note instead of failing.
        var nodes = plan.PageTasks.ToDictionary(number => number, number =>
            TaskNode(index.Tasks[number], inputs.Phases.GetValueOrDefault(number),
                agentsByPhase, pendingByPhase,
                index.IssuesByTask.GetValueOrDefault(number) ?? [], placed));
        // A plan row carries either an issue slot or a task number: issue rows are tagged "talep",
        // issueless task rows "talepsiz", and both keep the sort keys chosen in Plan.
        var rows = plan.Rows.Select(row => row.Issue is { } slot
            ? new WorkRow("talep", IssueNode(slot, nodes, index, inputs), null, row.SortAt, row.SortNumber)
            : new WorkRow("talepsiz", null, nodes[row.Task!.Value], row.SortAt, row.SortNumber)).ToList();
        var issueless = IssuelessAbsence(inputs);
        // An agent is unbound when its task is not in the task list at all, or when its task is on
        // this page but its phase was not laid out; agents of known tasks that merely fall off the
        // page appear in neither place.
        var unboundAgents = index.Agents
            .Where(a => !index.Tasks.ContainsKey(a.TaskNumber)
                        || (nodes.ContainsKey(a.TaskNumber) && !placed.Contains((a.TaskNumber, a.PhaseNumber))))
            .ToList();
        // Pending items that Bindings.Of tied to no read issue or task phase are joined by phase
        // items whose task is on the page but whose phase number was not read.
        var unboundPending = index.UnboundPending
            .Concat(index.PhasePending
                .Where(p => nodes.ContainsKey(p.task) && !placed.Contains((p.task, p.phase)))
                .Select(p => p.item))
            .ToList();
        var (ajanlar, yolda) = SelectUnbound(inputs.Query.Filter, unboundAgents, unboundPending);
        return new WorkOverview(inputs.Project, inputs.Query.Filter, inputs.Query.Sort, rows,
            plan.Page, issueless?.Text, issueless?.Code, issueless?.Params, ajanlar, yolda,
            Sources(inputs), inputs.Pending.Coverage, inputs.Pending.Sources,
            inputs.RosterWarnings.Count > 0 ? inputs.RosterWarnings.Select(w => w.Text).ToList() : null, inputs.ReadAt,
            inputs.RosterWarnings.Count > 0 ? inputs.RosterWarnings.Select(w => w.Part(RosterWarningsSlot)).ToList() : null,
            inputs.Pending.KbCandidates, ViewCounts(inputs, index),
            index.Agents.Where(a => a.Status is "kilitli" or "olculemedi").ToList(),
            inputs.Pending.Items.Where(p => p.Owner == "operator")
                .Select(p => p.Address.Group).Distinct(StringComparer.Ordinal).Count());
    }

    private static WorkIssue IssueNode(WorkIssueSlot slot,
        IReadOnlyDictionary<int, WorkTask> nodes, WorkOverviewProjection.Bindings index,
        WorkOverviewInputs inputs)
    {
        var issue = slot.Issue;
        // Shown tasks are those passing the filter, while the summary below covers every linked
        // task; the dictionary indexer throws if a linked number has no node.
        var shown = slot.Shown.Select(n => nodes[n]).ToList();
        var linkedTasks = slot.Linked.Select(n => nodes[n]).ToList();
        // Items addressed straight to the issue, empty for an issue with none; they are listed on
        // the issue and also counted in its summary together with the linked tasks' phase items.
        var pending = index.PendingByIssue[issue.IssueRef].ToList();
        var gap = TasksAbsence(issue, inputs);
        return new WorkIssue(issue.IssueRef, issue.Title, issue.Progress, issue.ProgressPercent,
            issue.AcceptanceVerdict, issue.CriteriaTotal, issue.CriteriaApproved,
            shown, pending,
            WorkSummary.Of(linkedTasks.SelectMany(AgentsOf), pending.Concat(linkedTasks.SelectMany(PendingOf))),
            gap?.Text, gap?.Code, gap?.Params,
            issue.PhasesDone, issue.PhasesTotal);
    }

    /// <summary>Faz listesi okunacak task'lar: planın sayfasına düşen task kümesi.</summary>
    public static IReadOnlyList<int> PhaseReads(WorkOverviewInputs inputs) => Plan(inputs).PageTasks;

    /// <summary>
    /// UI'ın önceden yükleyeceği task kümesi — filtre dilimi, sıra ve sayfa seçimi burada;
    /// Build bu dilimi okur: sayfayı yansıtan ve okunmayan ayrı bir küme yok.
    /// </summary>
    public static WorkOverviewPlan Plan(WorkOverviewInputs inputs) =>
        Plan(inputs, WorkOverviewProjection.Bindings.Of(inputs), inputs.Query.Filter);

    /// <summary>
    /// Bağlamalar dışarıdan da geçirilir: ViewCounts filtre başına seçimi yeniden
    /// kurarken bağlamaları her seferinde yeniden hesaplamasın.
    /// </summary>
    private static WorkOverviewPlan Plan(WorkOverviewInputs inputs,
        WorkOverviewProjection.Bindings index, string filter)
    {
        var agentsByTask = index.Agents.ToLookup(a => a.TaskNumber);
        var sort = inputs.Query.Sort;
        var rows = new List<WorkPlanRow>();

        // Only the "ajanli" filter hides tasks, keeping those with at least one bound agent; every
        // other filter sees all tasks.
        bool Visible(int number) => filter != "ajanli" || agentsByTask[number].Any();

        // A task's activity is the open times of its agents plus its own last activity; Latest
        // later skips the nulls in this sequence.
        IEnumerable<DateTimeOffset?> ActivityOf(int number) => agentsByTask[number]
            .Select<WorkAgent, DateTimeOffset?>(a => a.OpenedAt)
            .Append(index.Tasks[number].LastActivityAt);

        // Ham fan-out yok: talep satırı için gereken bağlı task listesi bağların
        // kendisiyle gelir, her task parent'ını ayrıca sormaz.
        foreach (var issue in (inputs.Issues.Value?.Items ?? [])
            .GroupBy(i => i.IssueRef, StringComparer.Ordinal).Select(g => g.First()))
        {
            // Link sets may name tasks missing from the task list; those are dropped and the rest
            // ordered highest number first. An issue whose links were not read gets no linked
            // tasks.
            var linked = index.LinksByIssue.GetValueOrDefault(issue.IssueRef) is { } set
                ? set.Where(index.Tasks.ContainsKey).OrderByDescending(n => n).ToList()
                : [];
            var shown = linked.Where(Visible).ToList();
            // Varsayılan görünümde kabul bekleyen talepler kendi filtresine bırakılır.
            bool include = filter switch
            {
                "kabul-bekleyen" => AwaitsAcceptance(issue),
                "ajanli" => shown.Count > 0,
                _ => !AwaitsAcceptance(issue)
                    && (shown.Count > 0 || index.PendingByIssue[issue.IssueRef].Any()
                        || issue.AcceptanceVerdict != AcceptedVerdict),
            };
            if (!include) continue;
            // For "son-hareket" the key is the newest of all linked task activity and the issue's
            // modified time, falling back to creation when modified is unparsable; "acilis" uses
            // creation only; any other sort leaves the key null so Order falls back to numbers.
            DateTimeOffset? at = sort switch
            {
                "son-hareket" => Latest(linked.SelectMany(ActivityOf)
                    .Append(ParseAt(issue.ModifiedAt) ?? ParseAt(issue.CreatedAt))),
                "acilis" => ParseAt(issue.CreatedAt),
                _ => null,
            };
            rows.Add(new WorkPlanRow(new WorkIssueSlot(issue, linked, shown), null, at,
                sort == "talep-numarasi" ? issue.Number : null));
        }
        // Under "kabul-bekleyen" only issues are listed, so task rows are skipped entirely.
        if (filter != "kabul-bekleyen")
            foreach (var number in index.Tasks.Keys.Where(Visible))
            {
                // Bir talebe bağlı task o talebin satırında görünür; talepsiz
                // satır yalnız hiçbir okunan talebe bağlı olmayan task içindir.
                if (index.IssuesByTask.ContainsKey(number)) continue;
                DateTimeOffset? at = sort switch
                {
                    "son-hareket" => Latest(ActivityOf(number)),
                    "acilis" => index.Tasks[number].CreatedAt,
                    _ => null,
                };
                rows.Add(new WorkPlanRow(null, number, at, null));
            }
        // Paging happens after ordering the whole set, so Total and the next offset describe the
        // complete filtered list.
        var (ordered, page) = Slice(Order(rows, sort), inputs.Query.Offset, inputs.Query.Limit);
        return new WorkOverviewPlan(ordered, page);
    }

    /// <summary>
    /// Talep ve talepsiz satırlar tek kümede sıralanır; eşitlikte numara,
    /// sonra issue ref'i belirler.
    /// </summary>
    private static List<WorkPlanRow> Order(List<WorkPlanRow> rows, string sort)
    {
        // With "talep-numarasi" issue rows precede task rows; otherwise keyed rows come first,
        // newest first, and on equal keys issue rows precede task rows. Ties then go to the larger
        // issue or task number, then issue ref. Example: task rows 40 and 7 with no key order 40
        // before 7.
        var ordered = (sort == "talep-numarasi"
            ? rows.OrderBy(r => r.Issue is null)
            : rows.OrderBy(r => r.SortAt is null).ThenByDescending(r => r.SortAt)
                .ThenBy(r => r.Issue is null))
            .ThenByDescending(r => r.Issue?.Issue.Number ?? r.Task.GetValueOrDefault())
            .ThenBy(r => r.Issue?.Issue.IssueRef, StringComparer.Ordinal);
        return ordered.ToList();
    }

    /// <summary>En yeni değer; boş değerler atlanır.</summary>
    private static DateTimeOffset? Latest(IEnumerable<DateTimeOffset?> values)
    {
        // Returns null when the sequence is empty or holds only nulls.
        DateTimeOffset? latest = null;
        foreach (var value in values)
            if (value is { } at && (latest is null || at > latest))
                latest = at;
        return latest;
    }

    /// <summary>
    /// Unparsable text yields null instead of throwing; text without an offset is read as UTC under
    /// the invariant culture.
    /// </summary>
    private static DateTimeOffset? ParseAt(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>
    /// An issue awaits acceptance once delivered while no verdict is recorded; any verdict moves it
    /// out of the "kabul-bekleyen" view.
    /// </summary>
    private static bool AwaitsAcceptance(IssueSummary issue) =>
        issue.Progress == DeliveredProgress && issue.AcceptanceVerdict is null;

    /// <summary>Her bölümün bu girişte bu filtreyle gerçekten ne kadar olduğu — sezgi sayı yazmaz.</summary>
    private static IReadOnlyList<WorkCount> ViewCounts(WorkOverviewInputs inputs,
        WorkOverviewProjection.Bindings index) =>
        WorkOverviewFilter.All
            .Select(view => Plan(inputs, index, view))
            .Select((plan, i) => new WorkCount(WorkOverviewFilter.All[i], plan.Page.Total))
            .ToList();

    private static (List<T> Rows, WorkGroupPage Page) Slice<T>(IReadOnlyList<T> all, int offset, int limit)
    {
        // Next is the offset of the following page, or null when this page reaches the end.
        // Example: 25 rows at offset 20 with limit 10 give 5 rows and no next; offset 0 gives 10
        // rows and next 10.
        var rows = all.Skip(offset).Take(limit).ToList();
        int? next = offset + rows.Count < all.Count ? offset + rows.Count : null;
        return (rows, new WorkGroupPage(all.Count, offset, limit, next));
    }

    /// <summary>Bekleyen kaydın task ref'i bilinen bir ref'e ya da mevcut bir task numarasına oturursa o task'ın numarası.</summary>
    private static int? TaskOf(PendingAddress address, IReadOnlyDictionary<string, int> taskByRef, IReadOnlySet<int> numbers)
    {
        if (string.IsNullOrWhiteSpace(address.TaskRef)) return null;
        // A known task ref, compared ignoring case, wins; otherwise a numeric ref counts only if
        // that number is a read task, so "17" maps to task 17 only when task 17 exists.
        if (taskByRef.TryGetValue(address.TaskRef, out var number)) return number;
        return int.TryParse(address.TaskRef, out var numeric) && numbers.Contains(numeric) ? numeric : null;
    }

    private static WorkAgent Agent(TurnLaneOccupant occupant, Func<TurnLedgerEntry, LaneBuildState> buildOf)
    {
        var entry = occupant.Entry;
        // The cast holds because Bindings.Of passes only occupants whose entry is bound to a
        // phase.
        var binding = (TurnRecordBinding.Phase)entry.Bound();
        var status = LaneOccupancyProjection.StatusOf(occupant);
        // Keeps both the derived WorkAgentStatus and the raw lane status.
        return new WorkAgent(occupant.Id, WorkAgentStatus.Of(status), status, occupant.Host,
            entry.DispatchId, entry.TurnId, entry.SessionName, entry.Intent, entry.Lane, entry.WorktreePath,
            binding.TaskNumber, entry.TaskRef, binding.PhaseNumber, entry.CreatedAt, buildOf(entry));
    }

    private static WorkTask TaskNode(TaskSummary task, WorkRead<IReadOnlyList<PhaseSummary>>? phases,
        ILookup<(int task, int phase), WorkAgent> agents,
        ILookup<(int task, int phase), PendingItem> pending,
        IReadOnlyList<string> issueRefs, HashSet<(int, int)> placed)
    {
        var fazlar = new List<WorkPhase>();
        // Duplicate phase numbers keep the first entry and phases are laid out by ascending
        // number; a failed read without a value yields no phases.
        foreach (var phase in (phases?.Value ?? [])
            .GroupBy(p => p.Number).Select(g => g.First()).OrderBy(p => p.Number))
        {
            var key = (task.Number, phase.Number);
            // Recording the pair here is what tells Build that this phase's agents and pending
            // items were placed.
            placed.Add(key);
            var ajanlar = agents[key].ToList();
            var bekleyen = pending[key].ToList();
            fazlar.Add(new WorkPhase(phase.Number, phase.Name, phase.Role, phase.Status,
                phase.HasCheckpoint, phase.ChecklistProgress, ajanlar, bekleyen, WorkSummary.Of(ajanlar, bekleyen)));
        }
        // A null read means the phase list was never read for this task, which is reported apart
        // from a read that failed; a successful read with no phases gives no note.
        var gap = phases is null
            ? CodedText.Of("work.absence.phases.unread", "faz listesi okunmadi")
            : phases.Failure is { } failure
                ? Failed("work.absence.phases.failed", "faz listesi okunamadi", failure)
                : null;
        // Counts come from the task summary, not the phases laid out, so they hold even when the
        // phase read is absent; the flag marks a task linked to more than one issue.
        return new WorkTask(task.Number, task.TaskRef, task.Title, task.Status, task.PhaseCount,
            task.DoneCount, task.ReviewCount, fazlar,
            WorkSummary.Of(fazlar.SelectMany(p => p.Agents), fazlar.SelectMany(p => p.Pending)),
            issueRefs, issueRefs.Count > 1, gap?.Text, gap?.Code, gap?.Params);
    }

    /// <summary>
    /// Okunamadığı da görünür: sağlayıcı hatası ile "issue yoktu" aynı kutuda yok.
    /// Mesaj PendingSourceFailure'dan gelir.
    /// </summary>
    private static CodedText Failed(string code, string reason, PendingSourceFailure failure) =>
        CodedText.Of(code, $"{reason}: {failure.Message}",
            ("code", failure.Code), ("message", failure.Message));

    /// <summary>
    /// Flatten a task node's phases; IssueNode uses them to summarise all linked tasks.
    /// </summary>
    private static IEnumerable<WorkAgent> AgentsOf(WorkTask task) => task.Phases.SelectMany(p => p.Agents);
    private static IEnumerable<PendingItem> PendingOf(WorkTask task) => task.Phases.SelectMany(p => p.Pending);

    /// <summary>Görev kümesi okunamadan önce issue'nun gerçekten teslim bağı yok mu — okunmamış bir liste "bağlı görev yok" demez.</summary>
    private static CodedText? TasksAbsence(IssueSummary issue, WorkOverviewInputs inputs)
    {
        // A failed link read for the issue outranks a failed task list, and the task-list failure
        // is reported only when the issue names linked tasks.
        if (inputs.IssueDetails.TryGetValue(issue.IssueRef, out var detail) && detail.Failure is { } links)
            return Failed("work.absence.links.failed", "teslim baglari okunamadi", links);
        return issue.LinkedTaskRefs.Length > 0 && inputs.Tasks.Failure is { } tasks
            ? Failed("work.absence.tasks.failed", "acik task listesi okunamadi", tasks)
            : null;
    }

    /// <summary>Talepsiz görev yoksa nedeni: talep listesi mi okunamadı, fan-out mu eksik kaldı.</summary>
    private static CodedText? IssuelessAbsence(WorkOverviewInputs inputs)
    {
        // Checks run from broadest to narrowest and the first that applies is reported: no issue
        // list, then failed link reads, then a truncated list. Example: 50 of 80 issues read gives
        // the truncated note with read 50 and total 80.
        if (inputs.Issues.Failure is { } issues)
            return Failed("work.absence.issues.failed",
                "issue listesi okunamadi, teslim baglari olculmedi", issues);
        var unread = inputs.IssueDetails.Values.Count(d => d.Failure is not null);
        if (unread > 0)
            return CodedText.Of("work.absence.links.partial",
                $"{unread} issue'nun teslim baglari okunamadi: bu gruptaki task o issue'lara bagli olabilir",
                ("unread", unread));
        return inputs.Issues.Value is { } slice && slice.Total > slice.Items.Count
            ? CodedText.Of("work.absence.issues.truncated",
                $"issue listesi {slice.Items.Count}/{slice.Total} okundu: kalan issue'larin baglari olculmedi",
                ("read", slice.Items.Count), ("total", slice.Total))
            : null;
    }

    /// <summary>Talep/görev satırlarına bağlı olmayan satırlar: kabul bekleyen filtresinde hiçbir satıra oturmayan kalıntı gösterilmez.</summary>
    private static (IReadOnlyList<WorkAgent>, IReadOnlyList<PendingItem>) SelectUnbound(string filter,
        IReadOnlyList<WorkAgent> agents, IReadOnlyList<PendingItem> pending) => filter switch
        {
            "ajanli" => (agents, pending.Where(p => agents.Any(a => SameAddress(a, p))).ToList()),
            "kabul-bekleyen" => ([], []),
            _ => (agents, pending),
        };

    /// <summary>
    /// Needs an equal phase number plus a task ref equal to the agent's ref ignoring case or
    /// parsing to its task number; an item without a task ref never matches.
    /// </summary>
    private static bool SameAddress(WorkAgent agent, PendingItem item) =>
        item.Address.PhaseNumber == agent.PhaseNumber &&
        item.Address.TaskRef is { } r &&
        (string.Equals(r, agent.TaskRef, StringComparison.OrdinalIgnoreCase)
         || (int.TryParse(r, out var number) && number == agent.TaskNumber));

    /// <summary>Kaynağın okunamadığı da görünür: sağlayıcı hatası ile "yoktu" aynı kutuda yok.</summary>
    private static IReadOnlyList<WorkSourceState> Sources(WorkOverviewInputs inputs)
    {
        var details = inputs.IssueDetails.Values.ToList();
        var phases = inputs.Phases.Values.ToList();
        // Five entries in fixed order: list sources report items read against the reported total,
        // fan-out sources report successful reads against reads attempted, and the roster is fine
        // only without warnings.
        return
        [
            ListState("issues", inputs.Issues, p => (p.Items.Count, p.Total)),
            FanOutState("issue-links", details.Select(d => d.Failure).ToList()),
            ListState("tasks", inputs.Tasks, p => (p.Items.Count, p.Total)),
            FanOutState("phases", phases.Select(p => p.Failure).ToList()),
            new WorkSourceState("roster", inputs.RosterWarnings.Count == 0, inputs.Occupants.Count, null, null),
        ];
    }

    /// <summary>
    /// A missing value marks the source unread with its failure and a zero count.
    /// </summary>
    private static WorkSourceState ListState<T>(string source, WorkRead<T> read, Func<T, (int, int)> count)
        where T : class => read.Value is { } page
        ? new WorkSourceState(source, true, count(page).Item1, count(page).Item2, null)
        : new WorkSourceState(source, false, 0, null, read.Failure);

    /// <summary>
    /// Fine only when no read failed, which also holds for zero reads; the first failure stands in
    /// for all of them.
    /// </summary>
    private static WorkSourceState FanOutState(string source, IReadOnlyList<PendingSourceFailure?> failures) =>
        new(source, failures.All(f => f is null), failures.Count(f => f is null), failures.Count,
            failures.FirstOrDefault(f => f is not null));

    /// <summary>
    /// Indexes derived from the inputs once per build, so Plan can rerun per filter without redoing
    /// this work.
    /// </summary>
    private sealed record Bindings(IReadOnlyList<WorkAgent> Agents,
        IReadOnlyDictionary<int, TaskSummary> Tasks,
        IReadOnlyList<(int task, int phase, PendingItem item)> PhasePending,
        ILookup<string, PendingItem> PendingByIssue,
        IReadOnlyList<PendingItem> UnboundPending,
        IReadOnlyDictionary<string, IReadOnlySet<int>> LinksByIssue,
        IReadOnlyDictionary<int, List<string>> IssuesByTask)
    {
        public static Bindings Of(WorkOverviewInputs inputs)
        {
            // Duplicate task numbers keep the first summary.
            var tasks = (inputs.Tasks.Value?.Items ?? []).GroupBy(t => t.Number).ToDictionary(g => g.Key, g => g.First());
            var issues = inputs.Issues.Value?.Items ?? [];
            // Only occupants with an entry in this project, matched ignoring case, and bound to a
            // phase become agents.
            var agents = inputs.Occupants
                .Where(o =>
                {
                    var entry = o.Entry;
                    return entry is not null
                        && string.Equals(entry.Project, inputs.Project, StringComparison.OrdinalIgnoreCase)
                        && entry.Bound() is TurnRecordBinding.Phase;
                })
                .Select(o => Agent(o, inputs.BuildOf)).ToList();
            // Task refs map to numbers ignoring case; blank refs are skipped and a repeated ref
            // keeps the first task.
            var taskByRef = tasks.Values.Where(t => !string.IsNullOrWhiteSpace(t.TaskRef))
                .GroupBy(t => t.TaskRef!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Number, StringComparer.OrdinalIgnoreCase);
            var numbers = tasks.Keys.ToHashSet();
            var issueRefs = issues.Select(i => i.IssueRef).ToHashSet(StringComparer.Ordinal);
            var pending = inputs.Pending.Items;
            var phasePending = new List<(int task, int phase, PendingItem item)>();
            var unboundPending = new List<PendingItem>();
            var issuePending = new List<PendingItem>();
            foreach (var item in pending)
            {
                // An item addressed to an issue never lands on a task phase: it goes to the issue
                // when that issue was read, otherwise it is unbound, even if it also names a task.
                if (item.Address.IssueRef is { } reference)
                {
                    (issueRefs.Contains(reference) ? issuePending : unboundPending).Add(item);
                    continue;
                }
                var task = TaskOf(item.Address, taskByRef, numbers);
                // Needs both a resolvable task and a phase number; an item with a task but no
                // phase stays unbound.
                if (task is not null && item.Address.PhaseNumber is { } phase)
                    phasePending.Add((task.Value, phase, item));
                else
                    unboundPending.Add(item);
            }
            var linksByIssue = new Dictionary<string, IReadOnlySet<int>>(StringComparer.Ordinal);
            var issuesByTask = new Dictionary<int, List<string>>();
            foreach (var issue in issues)
            {
                // Only issues whose detail read succeeded contribute links; their tasks otherwise
                // look issueless, and IssuelessAbsence reports how many reads failed.
                if (!inputs.IssueDetails.TryGetValue(issue.IssueRef, out var detail) || detail.Value is not { } row)
                    continue;
                // Links without a task number are ignored; the set keeps tasks that were not read,
                // while the reverse map below covers only read tasks.
                var linked = row.Links.Where(l => l.TaskNumber is not null).Select(l => l.TaskNumber!.Value).ToHashSet();
                linksByIssue[issue.IssueRef] = linked;
                foreach (var number in linked.Where(numbers.Contains))
                    (issuesByTask.TryGetValue(number, out var list) ? list : issuesByTask[number] = []).Add(issue.IssueRef);
            }
            // Issue pending is grouped by issue ref ordinally, matching the ordinal comparer of
            // the issue ref set used to sort items above.
            return new Bindings(agents, tasks, phasePending, issuePending.ToLookup(p => p.Address.IssueRef!, StringComparer.Ordinal), unboundPending, linksByIssue, issuesByTask);
        }
    }
}
