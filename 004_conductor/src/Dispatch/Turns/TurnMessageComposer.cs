/*
 * Builds the plain-text message handed to a lane for a turn, as an ordered run of named slots,
 * each a name padded to a fixed column, an indented body and a trailing blank line. Compose and
 * ComposeIssue fill a MessageSlots buffer through PhaseSlots or IssueSlots, where every write goes
 * through Slot, which rejects names outside SlotNames; Bounded then joins the slots and throws
 * when the text exceeds MaxChars instead of cutting it. ComposeResponse and ComposeIssueResponse
 * reuse the same slot builders but drop the address and protocol slots and append a note.
 * WithFallback and WithBuildJob edit an already composed message by finding slot boundaries
 * through blank lines and padded slot names, so they depend on the exact layout Slot writes.
 */
using System.Text;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Lane'e teslim edilen tur mesajini slot'lar halinde duz metin olarak birlestirir.
/// Metin MaxChars sinirini asarsa budanmaz, reddedilir.
/// </summary>
public static class TurnMessageComposer
{
    /// <summary>
    /// The limit is checked on the joined text after trailing whitespace is trimmed, and again
    /// after WithFallback or WithBuildJob edits a message; a text of 8000 characters passes and one
    /// of 8001 throws.
    /// </summary>
    public const int MaxChars = 8000;
    /// <summary>
    /// Serves as the lane slot's name, as the word inside the lane value, as an entry in
    /// ResponseOmittedSlots and as the prefix WithFallback expects on the second slot.
    /// </summary>
    const string LaneWord = "lane";

    /// <summary>
    /// NormalizeDelta throws once more than this many non-empty items remain after splitting and
    /// stripping; exactly three items still pass.
    /// </summary>
    public const int DeltaMaxItems = 3;

    /// <summary>
    /// Used so the return.address slot is always written even when no address is given.
    /// </summary>
    const string NoReturnAddress = "none";
    /// <summary>
    /// Written to peer.address when the counterpart address is null or blank, and always in issue
    /// messages.
    /// </summary>
    const string NoPeer = "none";

    /// <summary>
    /// Sent only together with a real, trimmed counterpart address in the peer.address slot of a
    /// phase message.
    /// </summary>
    const string PeerProtocol =
        "The other lane opened in this phase is at the address above. If you need to " +
        "clarify something DURING the turn, you may write to it directly (SendMessage). " +
        "The address is a BARE name and is used EXACTLY as given -- do NOT ADD a " +
        "bracketed suffix. If the send fails, do NOT LOOK FOR or DERIVE a second " +
        "address -- write the full error text to your own output.";

    /// <summary>
    /// Added unconditionally to both phase and issue messages, after any resolution slots.
    /// </summary>
    const string ApprovalProtocol =
        "In this turn, command pre-approval works with an EXPLICIT rule list, and " +
        "matching has THREE mechanisms. (1) TOOL NAME: rules are written per tool " +
        "name; sending the same command to another shell tool is a SEPARATE surface, " +
        "and that tool may have no rules at all. (2) COMMAND PREFIX: matching uses the " +
        "command's PREFIX; changing directory and chaining, wrapping, or passing the " +
        "command through an interpreter shifts the prefix and the rule MISSES -- the " +
        "same work matches as a bare command. (3) PATH SCOPE: if a shell command's " +
        "path argument leaves the worktree, it is denied even when the rule matches. To read outside the " +
        "worktree, use the file reading and search tools, not the shell; read a " +
        "commit in another worktree as an object from your own worktree, without " +
        "changing directory. Also HARNESS DEFAULTS: three of the background session's " +
        "general instructions are VOID in this lane. The temporary file directory " +
        "($CLAUDE_JOB_DIR) is outside the worktree; do not redirect shell output there " +
        "or to any other file, read it directly; do not take backup copies, version " +
        "control keeps the change history. There is no worktree switching tool: the " +
        "lane is already in its own worktree. Do not push to the remote repository: " +
        "acceptance and merge happen in conductor.\n" +
        "RESULT: a denial measures the FORM YOU CHOSE, not a capability you have. Do NOT RECORD a denial as 'this capability is missing' or 'the environment changed'; make the command bare and retry it ONCE inside the worktree, and if you are reading outside the worktree switch to the reading tools; if it fails again, report the full denial text verbatim.";

    /// <summary>
    /// Sent only in phase messages whose parsed intent equals "do".
    /// </summary>
    const string WorktreeProtocol =
        "Pre-approved FORM for two jobs in your own worktree. Bare rm and git clean are " +
        "NOT pre-approved; use the forms below.\n" +
        "(1) TEMPORARY FILE CLEANUP: only for an untracked file you wrote yourself " +
        "(shown as ?? in git status). Run both steps in ONE chained command: " +
        "git add -- <path> && git rm -f -- <path>. In a sparse lane add --sparse to " +
        "both steps: git add --sparse -- <path> && git rm -f --sparse -- <path>. " +
        "Do NOT COMMIT between the two steps: the staged file would go into the " +
        "commit.\n" +
        "(2) EXECUTABLE BIT: git add --chmod=+x -- <path> (--chmod=-x to remove it). " +
        "This command also stages the file's content change.";

    /// <summary>
    /// Paired with WorktreeProtocol; it appears only for the "do" intent and never in issue
    /// messages.
    /// </summary>
    const string BuildProtocol =
        "If you want build evidence, the ORDER is: commit -> request a build from " +
        "conductor-lane -> start the wait command from the response in the background " +
        "and end your turn -> you wake up when the job finishes -> read the build " +
        "result -> return. How to start the command, and what to do if it cannot be " +
        "started, is in the build request response. On red, fix it, make a new commit " +
        "and request again. Do NOT SIGNAL the return before reading the result.";

    /// <summary>
    /// Chosen for the resolve.protocol slot when a resolution is present and the intent is "do";
    /// other intents get ResolveVerifyProtocol.
    /// </summary>
    const string ResolveDoProtocol =
        "Conductor applied the ACCEPTED change of the phase named in the resolution slot onto " +
        "the main tip of this lane (merge --squash, nothing committed). Conflicted files carry " +
        "conflict markers and are unmerged in the index. Resolve every marker with Edit/Write " +
        "keeping the intent of BOTH sides, git add each file, then commit with YOUR phase " +
        "prefix: your commit carries the original change and the resolution together. Do NOT " +
        "run merge, rebase, cherry-pick, checkout or reset, and do NOT write to the original " +
        "phase: its acceptance stands and its holder branch stays as the superseded copy. Write " +
        "one decision per conflicted file to your phase journal.";

    /// <summary>
    /// The verify-side counterpart, sent whenever a resolution is present and the intent is
    /// anything other than "do".
    /// </summary>
    const string ResolveVerifyProtocol =
        "This phase carries the ACCEPTED change of the phase named in the resolution slot onto " +
        "the main tip. Review the resolution against the original work: run the diff command in " +
        "the resolution slot; it is limited to the conflicted files, whose changed lines are " +
        "listed there. In those files every difference from the original must be explained by " +
        "the main branch side of the conflict.";

    /// <summary>
    /// Placed by FallbackSlots directly after the fallback.reason slot, both at compose time and
    /// when WithFallback inserts the pair into a finished message.
    /// </summary>
    const string FallbackProtocol =
        "This turn started with the profile's FALLBACK model: the primary could not run and " +
        "conductor switched automatically; the coordinator has been informed, do not ask about " +
        "it. Existing changes in the lane (uncommitted files and this phase's lane commits) count " +
        "as UNVERIFIED: before building on them, verify them against the phase record and fix " +
        "whatever does not hold.";

    /// <summary>
    /// Sent when the counterpart address is null or whitespace, together with the "none"
    /// placeholder in peer.address.
    /// </summary>
    const string NoPeerProtocol =
        "No other lane was opened in this phase; there is NO counterpart. If you need to clarify " +
        "something, write it to the phase record (journal or phase question); do NOT LOOK FOR " +
        "another session.";

    /// <summary>
    /// Closes both return protocols; it points at the language slot, which LanguageSlot leaves out
    /// when no language is given.
    /// </summary>
    const string ReturnLanguage =
        "LANGUAGE: write your reply in the project language given in the language slot, not in the language of " +
        "these instructions; if that slot says unmeasured, take the language from your own agent-ops read.";

    /// <summary>
    /// This constant uses SignalReturn and AskInRecord, which are declared below it; constants are
    /// evaluated at compile time, so their order in the file does not matter.
    /// </summary>
    const string ReturnProtocol =
        SignalReturn +
        " FIRST write the result, blocker or question to the phase record (journal entry, closing " +
        "note, typed phase question), THEN signal. If the signal is rejected, write the full error " +
        "text to the phase journal as a blocker entry -- the coordinator reads the phase record of a " +
        "turn that returned without a signal.\n" +
        AskInRecord + "\n" +
        ReturnLanguage;

    // Donus sinyali cumlesi; tum donus protokollerinde ortaktir.
    const string SignalReturn =
        "RETURN ONLY WITH THE RETURN SIGNAL of conductor-lane (its turn return signal tool): the " +
        "signal wakes the coordinator. kind=finished when the work is done and its result is in the " +
        "record; kind=blocked when the coordinator must act (a blocker entry, a typed question or a " +
        "decision is in the record). The signal carries NO content and takes no target: conductor " +
        "resolves your turn from your lane identity. Do NOT write to the name in the return.address " +
        "slot: it is not a return channel.";

    /// <summary>
    /// Shared by the phase and issue return protocols, so a change here alters both messages.
    /// </summary>
    const string AskInRecord =
        "If you need to ask a question, write it as TEXT in the record, do NOT USE the interactive " +
        "choice widget -- the coordinator cannot answer it remotely. Do not settle a question that " +
        "needs a decision on your own: write it to the record and signal kind=blocked.";

    /// <summary>
    /// Unlike ReturnProtocol, this one also requires the signal to succeed before the work is
    /// closed, because a closed work's journal no longer accepts the error text.
    /// </summary>
    const string IssueReturnProtocol =
        SignalReturn + "\n" +
        "FIRST write the result, blocker or question to the work's journal (a question for the " +
        "requester is an issue question; the coordinator relays the answer). ORDER: THEN signal, and " +
        "close the issue work only after the signal succeeded. If the signal is rejected, do NOT " +
        "CLOSE the work: write the full error text to the work's journal as a blocker entry; the work " +
        "stays open -- the coordinator reads the work's journal of a turn that returned without a " +
        "signal. A closed work's journal cannot be written to; if you close first, a rejected signal " +
        "cannot be written anywhere.\n" +
        AskInRecord + "\n" +
        ReturnLanguage;

    /// <summary>
    /// Used for issue messages when the return has no leg, which puts the disjoint-topology
    /// paragraph ahead of the issue return rules.
    /// </summary>
    const string IssueNoReturnLegProtocol = DisjointTopology + "\n" + IssueReturnProtocol;

    /// <summary>
    /// Always written in issue messages, because IssueSlots never takes a counterpart address.
    /// </summary>
    const string IssueNoPeerProtocol =
        "No other lane was opened for this work; there is NO counterpart. If you need to clarify " +
        "something, write it to the work's journal or ask the requester as an issue question; do NOT " +
        "LOOK FOR another session.";

    /// <summary>
    /// Placed at the front of a return protocol only when input.Return.HasLeg is false.
    /// </summary>
    const string DisjointTopology =
        "The coordinator declared a disjoint topology (the lane and the coordinator run in separate installations, " +
        "the peer registry is not shared): no name in your own peer list resolves to the coordinator -- do NOT " +
        "DERIVE one. The return signal below goes to conductor, not to the peer registry, and works in this topology.";

    /// <summary>
    /// The phase-message variant used when the return has no leg.
    /// </summary>
    const string NoReturnLegProtocol = DisjointTopology + "\n" + ReturnProtocol;

    /// <summary>Faz turu mesajı.</summary>
    public static string Compose(TurnMessageInput input)
    {
        // The brief text is built before composing and is used only inside the rejection message
        // when the text is too long.
        return Bounded(PhaseSlots(input), PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.too.long#part.brief.phase"));
    }

    /// <summary>
    /// Writes slots in the same order as SlotNames; Slot checks only that a name exists, so this
    /// sequence is what keeps ref first, lane second and build.job last, the positions WithFallback
    /// and WithBuildJob rely on.
    /// </summary>
    static MessageSlots PhaseSlots(TurnMessageInput input)
    {
        // The parsed intent is compared with "do" in four places: the expects slot, the resolve
        // protocol variant, and the worktree and build protocols.
        var intent = TurnIntent.Parse(input.Intent);
        // Normalizing first means an oversized delta throws before any slot is built.
        var delta = NormalizeDelta(input.Delta);
        var sb = new MessageSlots();

        // ref must stay the first slot, because WithFallback checks that the message starts with
        // the padded "ref" name.
        Slot(sb, "ref", PhaseAddress(input.Project, input.TaskRef, input.PhaseNumber) + " · intent=" + intent);
        // lane must stay second, because WithFallback inserts the fallback slots right after the
        // blank line that ends it.
        Slot(sb, LaneWord, LaneValue(input.Lane, input.WorktreePath));
        // A null or blank fallback writes no fallback slots, which leaves WithFallback free to add
        // them later.
        if (!string.IsNullOrWhiteSpace(input.Fallback))
        {
            FallbackSlots(sb, input.Fallback!);
        }

        // A null language omits the slot; a blank value or one with inner whitespace throws inside
        // LanguageSlot.
        LanguageSlot(sb, "language", input.Language);
        LanguageSlot(sb, "user.language", input.UserLanguage);

        if (intent == "do")
        {
            Slot(sb, "expects", ExpectsBlock(input));
        }

        // An empty delta list writes no delta slot at all.
        DeltaSlot(sb, delta);

        // Ortam: turn'un beklemediği engel.
        if (!string.IsNullOrWhiteSpace(input.Environment))
        {
            // The environment text is trimmed so that stray outer whitespace does not reach the
            // indented body.
            Slot(sb, "environment", input.Environment!.Trim());
        }

        // Conflict cozumu: conductor kabul konfliktini cozmeyi bu worktree'ye birakir.
        if (!string.IsNullOrWhiteSpace(input.Resolution))
        {
            // The resolution slot and its protocol are written as a pair, so a message never
            // carries one without the other.
            Slot(sb, "resolution", input.Resolution!.Trim());
            Slot(sb, "resolve.protocol", intent == "do" ? ResolveDoProtocol : ResolveVerifyProtocol);
        }

        Slot(sb, "approval.protocol", ApprovalProtocol);

        // Worktree ve build protokolleri yalnız Do niyetinde gider.
        if (intent == "do")
        {
            Slot(sb, "worktree.protocol", WorktreeProtocol);
            Slot(sb, "build.protocol", BuildProtocol);
        }

        // A null address is replaced by "none", so this slot is present in every phase message.
        Slot(sb, "return.address", input.Return.Address ?? NoReturnAddress);
        Slot(sb, "return.protocol", input.Return.HasLeg ? ReturnProtocol : NoReturnLegProtocol);
        // Peer protokolü YALNIZ partnerin adresi varsa gider.
        var peer = string.IsNullOrWhiteSpace(input.CounterpartAddress) ? null : input.CounterpartAddress!.Trim();
        // A counterpart address made only of whitespace was collapsed to null above, so the "none"
        // placeholder and NoPeerProtocol are always sent together.
        Slot(sb, "peer.address", peer ?? NoPeer);
        Slot(sb, "peer.protocol", peer is null ? NoPeerProtocol : PeerProtocol);

        // build.job is the last slot written; WithBuildJob later replaces it by cutting the
        // message at this slot.
        if (!string.IsNullOrWhiteSpace(input.VerifyBuild))
        {
            // Verify turunda kanit build'inin referansi build.job slot'una gider.
            Slot(sb, "build.job", input.VerifyBuild!.Trim());
        }

        // The buffer is returned unjoined so that Compose can bound it and ComposeResponse can
        // filter its slots.
        return sb;
    }

    /// <summary>Issue çalışması mesajı — düz metin.</summary>
    public static string ComposeIssue(TurnIssueMessageInput input)
    {
        // The issue brief text plays the same role as in Compose and only shapes the too-long
        // rejection.
        return Bounded(IssueSlots(input), PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.too.long#part.brief.issue.work"));
    }

    /// <summary>
    /// Issue messages fix the intent to Verify and never write resolution, worktree, build or
    /// build.job slots, so WithBuildJob cannot place a build job into them.
    /// </summary>
    static MessageSlots IssueSlots(TurnIssueMessageInput input)
    {
        var delta = NormalizeDelta(input.Delta);
        // The work address is computed once and used both in ref and in the expects text, so the
        // two always match.
        var work = IssueWorkAddress(input.Project, input.IssueRef, input.WorkOrdinal);
        var sb = new MessageSlots();

        // Unlike phase messages, the ref carries the stage in parentheses, for example "p · i-7 ·
        // calisma 2 (review) · intent=" followed by the Verify value.
        Slot(sb, "ref", $"{work} ({input.Stage}) · intent={TurnIntent.Verify}");
        Slot(sb, LaneWord, LaneValue(input.Lane, input.WorktreePath));
        if (!string.IsNullOrWhiteSpace(input.Fallback))
        {
            FallbackSlots(sb, input.Fallback!);
        }

        LanguageSlot(sb, "language", input.Language);
        LanguageSlot(sb, "user.language", input.UserLanguage);

        // In issue messages the expects slot is always present, whatever the intent.
        Slot(sb, "expects",
            "The job is described in the work record and was not copied here. " +
            "READ the work record and the issue before you start: " + work +
            "\n-> brief, journal, issue criteria.");

        DeltaSlot(sb, delta);

        if (!string.IsNullOrWhiteSpace(input.Environment))
        {
            Slot(sb, "environment", input.Environment!.Trim());
        }

        Slot(sb, "approval.protocol", ApprovalProtocol);
        Slot(sb, "return.address", input.Return.Address ?? NoReturnAddress);
        // Chooses between the plain and the disjoint-topology issue return text using the same
        // HasLeg test as phase messages.
        Slot(sb, "return.protocol", input.Return.HasLeg ? IssueReturnProtocol : IssueNoReturnLegProtocol);
        // The peer slots are always the no-counterpart pair, because IssueSlots has no counterpart
        // input.
        Slot(sb, "peer.address", NoPeer);
        Slot(sb, "peer.protocol", IssueNoPeerProtocol);

        return sb;
    }

    /// <summary>Issue çalışmasının agent metnindeki tek biçimi.</summary>
    public static string IssueWorkAddress(string project, string issueRef, int workOrdinal)
        => $"{project} · {issueRef} · calisma {workOrdinal}";

    /// <summary>
    /// Joins all slot texts and trims the trailing blank line that every slot adds, so a message
    /// never ends in "\n\n".
    /// </summary>
    static string Bounded(MessageSlots slots, string brief)
    {
        // Length is counted in .NET chars (UTF-16 code units), not in bytes or visible characters.
        var composed = slots.ToString().TrimEnd();
        if (composed.Length > MaxChars)
        {
            // Uzun mesaj budanmaz, reddedilir.
            throw ConductorException.Rejected(
                "turn.message.too.long",
                PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.too.long", new("length", composed.Length), new("max", MaxChars), new("brief", brief)));
        }

        return composed;
    }

    /// <summary>
    /// Builds the expects body as a read-first instruction with the phase address, for example
    /// "-&gt; brief, 1 pending checklist item, 3 phase rules." when one checklist item is pending
    /// and three rules exist.
    /// </summary>
    static string ExpectsBlock(TurnMessageInput input)
    {
        var work = new StringBuilder();
        work.Append("Scope is in the phase record and was not copied here. " +
                    "READ the phase record before you start: ")
            .Append(PhaseAddress(input.Project, input.TaskRef, input.PhaseNumber))
            .Append('\n');

        // "brief" is always listed; counts of zero or below add nothing, so with no pending items
        // and no rules the line reads "-> brief.".
        var items = new List<string> { "brief" };
        if (input.PendingChecklistCount > 0)
        {
            items.Add(Counted(input.PendingChecklistCount, "pending checklist item", "pending checklist items"));
        }

        if (input.RuleCount > 0)
        {
            items.Add(Counted(input.RuleCount, "phase rule", "phase rules"));
        }

        work.Append("-> ").Append(string.Join(", ", items)).Append('.');

        // Binding kaynagi verilmemisse onceki faz varsayilir.
        if (input.PreviousPhaseHasBinding == true)
        {
            // Without an explicit source, the binding is taken from the previous phase, not
            // declared and not in the target record: for phase 4 this yields "The previous phase's
            // BINDING binds you -- READ it too:" followed by the phase 3 address.
            var src = input.BindingSource ?? new TurnBindingSource(input.PhaseNumber - 1, false, false);
            var prev = PhaseAddress(input.Project, input.TaskRef, src.PhaseNumber);
            // A declared source changes only the sentence opening; the address still comes from
            // src.PhaseNumber.
            work.Append(src.Declared ? "\nThe BINDING of the phase you depend on" : "\nThe previous phase's BINDING");
            if (src.InTargetRecord)
            {
                // Binding metni hedef faz kaydinda zaten var; ayrica okunmasi istenmez.
                work.Append(" binds you: ").Append(prev).Append(
                    ". Its text is in the upstream binding field of your own phase record -- do not read that phase separately.");
            }
            else
            {
                // When the binding text is not copied into the target record, the lane is told to
                // read the source phase itself.
                work.Append(" binds you -- READ it too: ").Append(prev).Append('.');
            }
        }

        return work.ToString();
    }

    /// <summary>
    /// Returns the singular form only for exactly one, so 1 gives "1 phase rule" and 2 gives "2
    /// phase rules".
    /// </summary>
    static string Counted(int count, string singular, string plural)
        => $"{count} {(count == 1 ? singular : plural)}";

    /// <summary>
    /// For lane "api" and path "/w/api" the result is "api lane (/w/api)"; a null path interpolates
    /// as empty, giving "api lane ()".
    /// </summary>
    static string LaneValue(string lane, string? worktreePath)
        => $"{lane} {LaneWord} ({worktreePath})";

    /// <summary>
    /// Writes the trimmed language only if it is non-empty and has no inner whitespace; it never
    /// guesses a value, so "en" passes while "en US" or "   " throws.
    /// </summary>
    static void LanguageSlot(MessageSlots sb, string slot, string? language)
    {
        if (language is null) return; // Not declared → slot yok.
        var value = language.Trim();
        // The check runs on the trimmed value, but the error reports the language as it was
        // received.
        if (value.Length == 0 || value.Any(char.IsWhiteSpace))
        {
            // Gecersiz dil tahmin edilmez, reddedilir.
            throw ConductorException.Rejected(
                "turn.message.language.invalid",
                PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.language.invalid", new("slot", slot), new("language", language)));
        }

        Slot(sb, slot, value);
    }

    /// <summary>
    /// Faz adresinin tek bicimi.
    /// </summary>
    public static string PhaseAddress(string project, string taskRef, int phaseNumber)
        => $"{project} · {taskRef} · faz {phaseNumber}";

    /// <summary>
    /// Yedek model kullanildiginda neden ve protokol slot'lari.
    /// </summary>
    static void FallbackSlots(MessageSlots sb, string fallback)
    {
        // The reason is trimmed, and the protocol always follows directly, so the pair stays
        // together.
        Slot(sb, "fallback.reason", fallback.Trim());
        Slot(sb, "fallback.protocol", FallbackProtocol);
    }

    /// <summary>
    /// Numbers the items from one, so ["fix a", "fix b"] becomes "1. fix a\n2. fix b"; Indent then
    /// aligns the second line under the body column.
    /// </summary>
    static void DeltaSlot(MessageSlots sb, IReadOnlyList<string> delta)
    {
        if (delta.Count > 0)
        {
            Slot(sb, "delta", string.Join("\n", delta.Select((d, i) => $"{i + 1}. {d}")));
        }
    }

    /// <summary>Düz satırlar → delta maddeleri.</summary>
    public static IReadOnlyList<string> NormalizeDelta(IReadOnlyList<string>? delta)
        => delta is { Count: > 0 } ? NormalizeDelta(string.Join(Environment.NewLine, delta.Where(d => !string.IsNullOrWhiteSpace(d)))) : [];

    /// <summary>Birleştirilmiş delta metnini kuralla ayır: boş satırlar atılır, madde işareti soyulur.</summary>
    public static IReadOnlyList<string> NormalizeDelta(string delta)
    {
        // Splits the joined delta into items, drops empty lines and strips leading bullet marks,
        // then enforces DeltaMaxItems.
        if (string.IsNullOrWhiteSpace(delta)) return [];
        // Splitting on both '\n' and '\r' with RemoveEmptyEntries handles "\r\n" breaks without
        // leaving empty items; TrimStart removes any run of the four bullet characters, so "- *
        // fix x" becomes "fix x" and a line of only "--" is dropped.
        var items = delta.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.TrimStart('-', '*', '•', ' '))
            .Where(l => l.Length > 0)
            .ToList();
        // DeltaMaxItems'tan fazla madde budanmaz, reddedilir.
        if (items.Count is > DeltaMaxItems)
        {
            // Rejects rather than keeping the first three items, and reports the real count next
            // to the maximum.
            throw ConductorException.Rejected(
                "turn.delta.too.many.items",
                PriroTec.Conductor.Messages.ConductorMessages.Text("turn.delta.too.many.items", new("count", items.Count), new("max", DeltaMaxItems)));
        }

        return items;
    }

    /// <summary>
    /// Delta'da taşınan kayıt referanslarını uyarı olarak bildirir.
    /// </summary>
    public static IReadOnlyList<string> DetectCarriedRefs(IReadOnlyList<string>? delta)
        => delta is { Count: > 0 } ? DetectCarriedRefs(string.Join(Environment.NewLine, delta.Where(d => !string.IsNullOrWhiteSpace(d)))) : [];

    /// <summary>
    /// Checks the joined delta for each of four record prefixes with a case-insensitive substring
    /// search and adds one warning per prefix found, in list order; "see Decision/3 and decision/4"
    /// yields a single warning for "decision/".
    /// </summary>
    public static IReadOnlyList<string> DetectCarriedRefs(string delta)
    {
        if (string.IsNullOrWhiteSpace(delta)) return [];
        var warnings = new List<string>();
        // Only the prefix text is matched, so any occurrence, even inside a longer word, raises
        // the warning.
        foreach (var p in new[] { "decision/", "artifact/", "record/", "state/" })
        {
            if (delta.Contains(p, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add(PriroTec.Conductor.Messages.ConductorMessages.Text("turn.warning.delta.carried.ref", ("prefix", p)));
            }
        }

        return warnings;
    }

    /// <summary>
    /// Canlı mesajla AYNI slot üreticisinden kısaltılmış yanıt metni.
    /// </summary>
    public static string ComposeResponse(TurnMessageInput input)
        => Response(PhaseSlots(input));

    /// <summary>
    /// Reuses IssueSlots exactly as ComposeIssue does, so the response and the sent message cannot
    /// disagree on slot content.
    /// </summary>
    public static string ComposeIssueResponse(TurnIssueMessageInput input)
        => Response(IssueSlots(input));

    /// <summary>Atlanan slot'lar çıkarılır, yerine kısaltma notu eklenir.</summary>
    static string Response(MessageSlots slots)
    {
        // Collects only the omitted slot names that are actually present, keeping their order in
        // the message.
        var omitted = slots.Items.Where(s => ResponseOmittedSlots.Contains(s.Name)).Select(s => s.Name).ToList();
        // The full text is joined here only to measure how many characters were dropped; no
        // MaxChars check applies to responses.
        var composed = slots.ToString().TrimEnd();
        if (omitted.Count == 0)
        {
            // Atlanacak slot yoksa tam metin korunur.
            return composed;
        }

        // Kept slots are joined in their original order and trimmed the same way Bounded trims;
        // for a 5000-character message with 1200 kept characters, the note reports 3800.
        var kept = string.Concat(slots.Items.Where(s => !ResponseOmittedSlots.Contains(s.Name))
                .Select(s => s.Text)).TrimEnd();
        return kept + "\n\n" + PriroTec.Conductor.Messages.ConductorMessages.Text("mcp.truncated#turn.message", new("count", composed.Length - kept.Length), new("slots", string.Join(", ", omitted)));
    }

    /// <summary>Yedek model paragrafı mesaja yerleştirilemedi.</summary>
    internal static ConductorException FallbackUnplaceable(string reason)
        => ConductorException.Rejected(
            "turn.message.fallback.unplaceable",
            PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.fallback.unplaceable", ("reason", reason)));

    /// <summary>Hazır mesaja lane satırından sonra yedek model slot'larını ekler.</summary>
    public static string WithFallback(string message, string fallback)
    {
        // Mesaj ref ve lane slot'lariyla baslamali ve henuz fallback slot'u tasimamali.
        var first = (message ?? "").IndexOf("\n\n", StringComparison.Ordinal);
        // The second blank line marks the end of the lane slot; Indent pads every continuation
        // line, so a body written by Slot never contains "\n\n" and blank lines occur only between
        // slots.
        var second = first < 0 ? -1 : message!.IndexOf("\n\n", first + "\n\n".Length, StringComparison.Ordinal);
        // Rejects a blank reason, a message with fewer than two slot breaks, one whose first two
        // slots are not padded ref and lane, and one that already carries a fallback.reason slot,
        // so a message cannot get two fallback blocks.
        if (string.IsNullOrWhiteSpace(fallback)
            || second < 0
            || !message!.StartsWith("ref".PadRight(SlotColumn), StringComparison.Ordinal)
            || !message.AsSpan(first + "\n\n".Length).StartsWith(LaneWord.PadRight(SlotColumn), StringComparison.Ordinal)
            || message.Contains("\nfallback.reason", StringComparison.Ordinal))
        {
            // Every shape failure is reported with the same reason text, whichever condition
            // failed.
            throw FallbackUnplaceable(PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.fallback.unplaceable#part.reason.shape"));
        }

        // The block is built in a separate buffer so its text ends in "\n\n" and fits between the
        // lane slot and the next slot.
        var block = new MessageSlots();
        FallbackSlots(block, fallback);
        // Inserting just after the lane slot's break puts fallback.reason and fallback.protocol
        // where PhaseSlots would have written them.
        var framed = message!.Insert(second + "\n\n".Length, block.ToString());
        // The insertion can push a message that fit before past MaxChars, so the limit is checked
        // again.
        if (framed.Length > MaxChars)
        {
            // Ekleme sonrasi uzunluk asilirsa reddedilir.
            throw ConductorException.Rejected(
                "turn.message.fallback.too.long",
                PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.fallback.too.long", new("length", framed.Length), new("max", MaxChars)));
        }

        return framed;
    }

    /// <summary>
    /// Mesajin son slot'u olan build.job'u verilen build referansiyla yeniden yazar.
    /// </summary>
    public static string WithBuildJob(string message, string buildJob)
    {
        // The marker is a slot break followed by the padded name, so it matches only a real
        // build.job slot start and not the words inside a body.
        var marker = "\n\n" + "build.job".PadRight(SlotColumn);
        // LastIndexOf picks the final build.job slot start if the text contains more than one.
        var slotAt = (message ?? "").LastIndexOf(marker, StringComparison.Ordinal);
        // A further blank line after the marker means build.job is not the last slot, and cutting
        // there would drop the slots after it, so that case is rejected, as are a blank build
        // reference and a missing slot.
        if (string.IsNullOrWhiteSpace(buildJob) || slotAt < 0
            || message!.IndexOf("\n\n", slotAt + marker.Length, StringComparison.Ordinal) >= 0)
        {
            throw ConductorException.Rejected(
                "turn.message.build.unplaceable",
                PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.build.unplaceable"));
        }

        // The replacement goes through Slot so that the name padding and indentation match the
        // rest of the message.
        var block = new MessageSlots();
        Slot(block, "build.job", buildJob.Trim());
        // slotAt + 2 keeps the text through the break before the old slot; the new slot replaces
        // everything after it, and TrimEnd removes its trailing blank line, as Bounded does.
        var framed = (message!.Substring(0, slotAt + 2) + block).TrimEnd();
        if (framed.Length > MaxChars)
        {
            throw ConductorException.Rejected(
                "turn.message.build.too.long",
                PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.build.too.long", new("length", framed.Length), new("max", MaxChars)));
        }

        return framed;
    }

    /// <summary>
    /// Slot: ad sütun hizasına doldurulur, gövde girintilenir, sonuna \n\n eklenir.
    /// </summary>
    static void Slot(MessageSlots slots, string name, string body)
    {
        // Only the name is checked against SlotNames; the order of slots is up to the caller.
        if (!SlotNames.Contains(name))
        {
            throw ConductorException.Rejected(
                "turn.message.slot.unknown",
                PriroTec.Conductor.Messages.ConductorMessages.Text("turn.message.slot.unknown", new("name", name), new("slots", string.Join(" | ", SlotNames))));
        }

        // SlotColumn is computed from SlotNames during static initialization, which runs in
        // declaration order, so SlotNames has to be declared before SlotColumn.
        slots.Add(name, name.PadRight(SlotColumn) + Indent(body) + "\n\n");
    }

    /// <summary>
    /// Prefixes every line after the first with SlotColumn spaces, including empty ones; with a
    /// column of 18, "a\n\nb" becomes "a", then 18 spaces, then 18 spaces followed by "b", joined
    /// with "\n".
    /// </summary>
    static string Indent(string body) =>
        string.Join("\n", body.Split('\n').Select((l, i) => i == 0 ? l : new string(' ', SlotColumn) + l));

    /// <summary>
    /// Kısaltılmış yanıttan atılan adres ve protokol slot'ları.
    /// </summary>
    static readonly HashSet<string> ResponseOmittedSlots = new(StringComparer.Ordinal)
    {
        "ref", LaneWord, "return.address", "build.job",
        "approval.protocol", "worktree.protocol", "build.protocol",
        "return.protocol", "peer.protocol", "resolve.protocol",
    };

    /// <summary>
    /// Mesajda izin verilen slot adları, mesajdaki sırasıyla.
    /// </summary>
    public static readonly IReadOnlyList<string> SlotNames =
        ["ref", "lane", "fallback.reason", "fallback.protocol", "language", "user.language", "expects", "delta", "environment", "resolution",
            "resolve.protocol", "approval.protocol", "worktree.protocol", "build.protocol",
            "return.address", "return.protocol", "peer.address", "peer.protocol", "build.job"];

    // Sütun genişliği slot adlarından üretilir: yeni uzun adlar sessiz bozmasın.
    static readonly int SlotColumn = SlotNames.Max(n => n.Length) + 1;

    /// <summary>Slot adları ve metinleriyle düz metin mesaj gövdesi.</summary>
    sealed class MessageSlots
    {
        /// <summary>
        /// Slots are stored in insertion order with no duplicate check, so the order of Slot calls
        /// is the order in the message.
        /// </summary>
        readonly List<(string Name, string Text)> items = [];

        /// <summary>
        /// Exposed read-only so Response can filter slots by name without changing the buffer.
        /// </summary>
        public IReadOnlyList<(string Name, string Text)> Items => items;

        public void Add(string name, string text) => items.Add((name, text));

        /// <summary>
        /// Each stored text already ends with "\n\n", so a plain concatenation yields the slot
        /// breaks that Bounded, WithFallback and WithBuildJob depend on.
        /// </summary>
        public override string ToString() => string.Concat(items.Select(i => i.Text));
    }

}
