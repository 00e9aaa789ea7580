using System.Globalization;
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

// The transcript is the CLI's own account of the turn, record by record: who
// was asked, what assistant text came back, which tools it used (a
// SendMessage is a mail leaving), what the queue held (which is how a
// background message consumed without a user record is recognized), and how
// each assistant record CLOSED — end_turn is one measured spelling of
// "stopped", tool_use deliberately is not. The mapper reads this instead of
// a final-frame result.text so an interrupted turn stops with the assistant
// text already produced and the events READ sitting in its rows.
public static class TurnTranscriptEvents
{
    public const int DetailMaxChars = 240;

    public const string Unmeasured = "olculemedi";

    const string SendMessageTool = "SendMessage";
    public const string AppendJournalTool = "mcp__agent-ops__append_phase_journal";
    public const string AppendIssueWorkJournalTool = "mcp__agent-ops__append_issue_work_journal";

    // Delivered through the COMMAND QUEUE: a <task-notification> is what the
    // harness enqueues when one of ITS OWN background subagents finishes —
    // not text the session wrote, and not a user prompt (origin.kind
    // task-notification). It never enters the model context as a user turn,
    // but it generates an assistant response — a BACKGROUND RESPONSE, which
    // is the one turn start the dispatch's discipline lets through
    // (session-io-sdk-mode.md). Its leading tag is the measured shape;
    // everything else a queued string carries stays what it was.
    const string TaskNotificationTag = "<task-notification>";
    const string TaskNotificationOrigin = "task-notification";

    public static TurnTranscriptParse Parse(string jsonl) =>
        TurnTranscriptDigest.Of(jsonl, ClaudeTurnSessionDriver.Records).Events;

    static bool IsTrue(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    // Redacted first, then cut to DetailMaxChars with the dropped count
    // appended.
    public static string Excerpt(string value)
    {
        var redacted = SecretRedaction.Apply(value);
        if (redacted.Length <= DetailMaxChars) return redacted;
        return redacted[..DetailMaxChars] + ConductorMessages.Text("turn.truncated#event.detail",
            [("dropped", redacted.Length - DetailMaxChars)]);
    }

    static string Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    static bool IsBackgroundNotification(string queuedContent) =>
        queuedContent is not null && queuedContent.TrimStart().StartsWith(TaskNotificationTag, StringComparison.Ordinal);

    static bool IsBackgroundNotification(JsonElement root) =>
        root.TryGetProperty("origin", out var origin) && Str(origin, "kind") == TaskNotificationOrigin;

    // The assistant half of one record: the error a measured assistant-record
    // artifact becomes (an API failure spends no model time and ends
    // end_turn), the record's tool calls, and — on the first of its records —
    // the recognized close (the one turn-end event per message id).
    static TurnExecutionError ReadAssistant(JsonElement root, int line, string timestamp,
        List<Draft> events, Dictionary<string, ToolUse> toolUses, Dictionary<string, Draft> turnEnds, out string stop)
    {
        stop = null;
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object) return null;
        stop = Str(message, "stop_reason");

        // The artifact is keyed by the record's own error, defaulting only
        // when the key is absent.
        if (IsTrue(root, "isApiErrorMessage"))
        {
            var error = new TurnExecutionError(
                Str(root, "error") ?? Unmeasured,
                root.TryGetProperty("apiErrorStatus", out var status) && status.ValueKind == JsonValueKind.Number && status.TryGetInt32(out var code) ? code : null,
                FirstText(message) is { } text ? Excerpt(text) : null,
                line);
            events.Add(new Draft(line, "execution-error", timestamp, null, null, error.Describe()));
            return error;
        }

        var id = Str(message, "id") ?? $"line-{line}";
        if (stop is not null and not "tool_use" && !turnEnds.ContainsKey(id))
        {
            var end = new Draft(line, "turn-end", timestamp, null, stop, null);
            turnEnds[id] = end;
            events.Add(end);
        }

        if (!message.TryGetProperty("content", out var blocks) || blocks.ValueKind != JsonValueKind.Array) return null;
        foreach (var block in blocks.EnumerateArray())
        {
            if (block.ValueKind != JsonValueKind.Object) continue;
            switch (Str(block, "type"))
            {
                case "tool_use":
                    var toolId = Str(block, "id");
                    var tool = Str(block, "name") ?? Unmeasured;
                    var hasInput = block.TryGetProperty("input", out var input);
                    if (toolId is not null) toolUses[toolId] = hasInput && input.ValueKind == JsonValueKind.Object
                        ? new ToolUse(tool, Str(input, "to"), SubjectOf(input))
                        {
                            Journal = tool switch
                            {
                                AppendJournalTool => new JournalTarget(Str(input, "task_ref"), Int(input, "phase_number"), KindsOf(input)),
                                AppendIssueWorkJournalTool => new JournalTarget(null, null, KindsOf(input), Str(input, "issue_ref"), Int(input, "work_ordinal")),
                                _ => null,
                            },
                        }
                        : new ToolUse(tool, null, null);
                    events.Add(new Draft(line, "tool-call", timestamp, tool, null, hasInput ? Excerpt(input.GetRawText()) : null));
                    break;
                // Reasoning has no producer in this package yet; nothing
                // measured decides what it would be read as.
                case "text":
                    if (turnEnds.TryGetValue(id, out var end) && end.Text is null)
                        end.Text = Excerpt(Str(block, "text") ?? "");
                    break;
            }
        }
        return null;
    }

    static string FirstText(JsonElement message)
    {
        if (!message.TryGetProperty("content", out var blocks) || blocks.ValueKind != JsonValueKind.Array) return null;
        return blocks.EnumerateArray().Where(b => b.ValueKind == JsonValueKind.Object && Str(b, "type") == "text")
            .Select(b => Str(b, "text"))
            .FirstOrDefault(t => t is not null);
    }

    // The user half: the prompt, the screened rejection, a SendMessage's
    // recorded success/error, and one tool error.
    static UserRecord ReadUser(JsonElement root, int line, string timestamp, List<Draft> events,
        Dictionary<string, ToolUse> toolUses)
    {
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object) return UserRecord.None;
        if (!message.TryGetProperty("content", out var content)) return UserRecord.None;

        // A plain-string content is one input of its own, unless the record
        // is a tool companion.
        if (content.ValueKind == JsonValueKind.String)
        {
            if (!IsToolCompanion(root) && content.GetString() is { Length: > 0 } text)
                return new UserRecord(true, [], [text], [], []);
            return UserRecord.None;
        }
        if (content.ValueKind != JsonValueKind.Array) return UserRecord.None;

        bool isToolCompanion = IsToolCompanion(root);
        var texts = isToolCompanion ? []
            : content.EnumerateArray().Where(b => b.ValueKind == JsonValueKind.Object && Str(b, "type") == "text")
                .Select(b => Str(b, "text") ?? "").ToList();
        bool input = texts.Count > 0;

        var sent = new List<string>();
        var failed = new List<TurnFailedSend>();
        var journals = new List<TurnJournalWrite>();
        var results = content.EnumerateArray().Where(b => b.ValueKind == JsonValueKind.Object && Str(b, "type") == "tool_result").ToList();
        // toolUseResult sits on the user record that carried the result — so
        // it is read only when the record holds exactly ONE tool_result
        // (measured on the one-send fixture). A record with several results
        // would have to split the call shape per result, which this does not.
        bool single = results.Count == 1;
        foreach (var block in results)
        {
            var toolUseId = Str(block, "tool_use_id");
            var tool = toolUseId is not null && toolUses.TryGetValue(toolUseId, out var calledWith) ? calledWith : null;
            var shown = ResultText(block);
            // A tool whose own execution raises a permission denial hands
            // back a failure whose EXECUTION problem is the denial — one
            // measured record pair puts both the specific "tool_use_error"
            // wrapper and toolDenialKind on it. That is denied execution,
            // not a tool error with some denial detail.
            if (single && Str(root, "toolDenialKind") is { } toolDenialKind)
            {
                events.Add(new Draft(line, "permission-denial", timestamp, tool?.Name, toolDenialKind, Excerpt(shown)) { Subject = tool?.Subject is { } s ? Excerpt(s) : null });
                continue;
            }
            if (tool?.Name == SendMessageTool)
            {
                // The rows record only a send the tool REPORTED — an
                // unreported success stays written-but-unread, and
                // toolUseResult is the tool's own structured account of the
                // same call. The id-to-name map above is the only frame tie
                // between a call and its result in this format (probe-suite
                // TurnTranscriptTests).
                var structured = single && root.TryGetProperty("toolUseResult", out var result) ? result : default;
                bool? success = structured.ValueKind == JsonValueKind.Object && structured.TryGetProperty("success", out var inner)
                    ? inner.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
                    : null;
                var typed = success switch { true => "send-ok", false => "send-failed", null => "send-unmeasured" };
                var reason = structured.ValueKind == JsonValueKind.Object ? Str(structured, "message") : null;
                events.Add(new Draft(line, typed, timestamp, tool.Name, $"to={tool.To ?? Unmeasured}", Excerpt(reason ?? shown)));
                if (success == true) sent.Add(tool.To);
                if (success == false) failed.Add(new TurnFailedSend(line, tool.To));
            }
            else if (block.TryGetProperty("is_error", out var isError) && isError.ValueKind == JsonValueKind.True)
                events.Add(new Draft(line, "tool-error", timestamp, tool?.Name, null, Excerpt(shown)));
            // The completion stamp is BOTH halves, kind + write: a named-kind
            // write that FAILED is not written and must not stamp, so the
            // wrapper's own success body is the gate — exact fields, no
            // substring matching.
            else if (tool?.Journal is { } writes && Succeeded(shown))
                journals.Add(new TurnJournalWrite(line, writes.TaskRef, writes.PhaseNumber, writes.Kinds,
                    Instant(timestamp), writes.IssueRef, writes.WorkOrdinal));
        }
        return new UserRecord(input, sent, texts, failed, journals);
    }

    // Measured on the one-send fixture: a companion copy carries both isMeta
    // and turnCompanion, while a copy that did NOT arrive leaves the field
    // absent. Its text is not operator input and stays out of turn
    // discipline.
    static bool IsToolCompanion(JsonElement root) =>
        IsTrue(root, "isMeta") && IsTrue(root, "turnCompanion");

    // The tool's own account of whether this write happened as asked. The
    // body is the MCP progress tool's SUCCESS wrapper
    // {"succeeded":true,...} and the exact field is read (no substring
    // matching); any other shape (refusal, error) is false.
    static bool Succeeded(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("succeeded", out var value) &&
                value.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return false; }
    }

    static DateTimeOffset? Instant(string timestamp) =>
        DateTimeOffset.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var instant)
            ? instant : null;

    static int? Int(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i) ? i : null;

    // Union of the request's two shapes — scalar kind (delivery) and the
    // entries batch (project lists) — order kept; a reader of the corpus
    // sees which kinds the producer actually wrote.
    static IReadOnlyList<string> KindsOf(JsonElement input)
    {
        var kinds = new List<string>();
        if (Str(input, "kind") is { } one) kinds.Add(one);
        if (input.TryGetProperty("entries", out var many) && many.ValueKind == JsonValueKind.Array)
            foreach (var entry in many.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object))
                if (Str(entry, "kind") is { } kind) kinds.Add(kind);
        return kinds;
    }

    // What a compact row carries as the tool's SUBJECT: a command, the
    // deliverable of a Write/Edit call (file_path), a notebook, a path or a
    // url; nothing for a site whose field set has no subject.
    static string SubjectOf(JsonElement input) =>
        Str(input, "command") ?? Str(input, "file_path") ?? Str(input, "notebook_path") ?? Str(input, "path") ?? Str(input, "url");

    // A tool_result's content is either a plain string or a measured array
    // whose text parts are joined; anything else keeps its raw JSON — never
    // nothing, which would be indistinguishable from an empty result.
    static string ResultText(JsonElement block)
    {
        if (!block.TryGetProperty("content", out var content)) return "";
        return content.ValueKind switch
        {
            JsonValueKind.String => content.GetString() ?? "",
            JsonValueKind.Array => string.Join("\n", content.EnumerateArray()
                .Where(p => p.ValueKind == JsonValueKind.Object && Str(p, "type") == "text")
                .Select(p => Str(p, "text") ?? "")),
            _ => content.GetRawText(),
        };
    }

    // The reading of the transcript, factored out so a reader folding one
    // line AT A TIME (the record source in the turn digest) and a bounded
    // reader fold through the SAME counting, latch and delivery-tail code —
    // one account of the transcript, however it is delivered.
    internal sealed class Reader
    {
        private readonly List<Draft> events = [];
        private readonly Dictionary<string, ToolUse> toolUses = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Draft> turnEnds = new(StringComparer.Ordinal);

        private int records;
        private int unparsed;
        private string lastStop;
        private TurnExecutionError lastError;

        // The MAIN turn's close (the last non-sidechain turn-terminal record)
        // and its live-delivery tail. A sidechain surfaces as type "user"
        // too; only non-sidechain records feed the tail.
        private string mainStop;
        private readonly List<string> delivered = [];
        private readonly List<TurnFailedSend> failed = [];
        private readonly List<TurnJournalWrite> journals = [];
        private readonly List<TurnUserInput> inputs = [];
        private readonly List<string> queued = [];

        public void Unparsed() => unparsed++;

        // The per-record fold. ONE implementation, two callers: the bounded
        // file read (with its byte offset — the state file's cursors) and
        // the digest's record source (offset 0 — its batches cut at body
        // boundaries and carry the record offsets in the identity).
        public void Read(JsonElement root, int line, long offset = 0)
        {
            if (root.ValueKind != JsonValueKind.Object) { unparsed++; return; }
            records++;
            var timestamp = Str(root, "timestamp");
            bool mainChain = !IsTrue(root, "isSidechain");

            switch (Str(root, "type"))
            {
                case "assistant":
                    // One drafted turn's records share a message.id: the
                    // first member that stopped holds the close and its
                    // text. A SIDECHAIN producer's close closes ITS turn,
                    // not the main one's; an execution error the CLI
                    // generated locally stays a fact below, never a close.
                    var error = ReadAssistant(root, line, timestamp, events, toolUses, turnEnds, out var stop);
                    if (stop is not null) lastStop = stop;
                    if (!mainChain) break;
                    lastError = error;
                    if (stop is null) break;
                    // The assistant record is the only producer that seals
                    // the main turn.
                    mainStop = stop;
                    break;

                case "user":
                    var user = ReadUser(root, line, timestamp, events, toolUses);
                    if (!mainChain) break;
                    // A user record is new input EXCEPT a background
                    // RESPONSE, which re-reads its notification record's
                    // content and is a one-turn echo, never "typed text": it
                    // must not reset the tail, or a response that sends
                    // before its turn ends would evict the earlier drain's
                    // own deliveries. The notifications are called out
                    // EXPLICITLY so no future edit weakens the exclusion.
                    if (user.Input && !IsBackgroundNotification(root)) ResetTail();
                    delivered.AddRange(user.SentOkTo);
                    failed.AddRange(user.FailedTo);
                    journals.AddRange(user.Journals);
                    // The unconsumed-input ledger: every measured copy is
                    // counted once. The hashed form is the section's
                    // canonical normalization.
                    inputs.AddRange(user.Texts.Select(t => new TurnUserInput(line, offset, TurnUserInput.HashOf(t))));
                    break;

                case "queue-operation":
                    var content = Str(root, "content");
                    var operation = Str(root, "operation");
                    // The presentation field stays raw — MessageContent
                    // receives it at display level, not by parser mutation.
                    events.Add(new Draft(line, "message-queue", timestamp, null,
                        operation ?? Unmeasured, content is null ? null : Excerpt(content)));
                    Queue(operation, content);
                    break;
            }
        }

        public TurnTranscriptParse Snapshot() => new(
            [.. events.Select((d, index) => new TurnEvent(index + 1, d.Line, d.Kind, d.Timestamp, d.Tool, d.Render(), d.Subject))],
            records, unparsed, lastStop ?? Unmeasured, lastError,
            new TurnMainTail(mainStop ?? Unmeasured, [.. delivered], [.. failed], [.. journals]),
            [.. inputs]);

        // Main-chain only, by design: a sidechain's prompt arriving with NO
        // main turn record between would empty a main tail mid-drive and
        // falsify a later-resolving turn as undeliverable.
        void ResetTail()
        {
            delivered.Clear();
            failed.Clear();
            // journals is deliberately NOT here: the completion judgment
            // spans the turn, and a prompt consumed mid-turn would otherwise
            // erase an earlier write in the same turn.
            // The turn's USER inputs deliberately stay too — the
            // concurrent-span judgment needs a prompt consumed directly
            // after an attachment to mask its own candidate, and a turn's
            // prompt cannot arrive after the turn's own attachments, so
            // nothing clears these wrongly.
        }

        // A consumed background notification is not the operator's input —
        // the exclusion must hold wherever the notification sits in the
        // queue, not just while it is the head of it.
        void Queue(string operation, string content)
        {
            switch (operation)
            {
                case "enqueue":
                    queued.Add(content);
                    break;
                // A drain resets the tail unless everything queued is a
                // background notification.
                case "dequeue":
                    if (queued.Count == 0 || queued.Any(c => !IsBackgroundNotification(c))) ResetTail();
                    // When a background notification is queued, the FIRST
                    // notification goes — an intermediary, not the prompt —
                    // so a later lone-prompt drain finds itself at the head.
                    if (queued.Count > 0)
                    {
                        var intermediary = queued.FindIndex(IsBackgroundNotification);
                        queued.RemoveAt(intermediary >= 0 ? intermediary : 0);
                    }
                    break;
                // A standalone position removed before anything consumed it.
                case "remove":
                    var at = queued.IndexOf(content);
                    if (at >= 0) queued.RemoveAt(at);
                    break;
            }
        }
    }

    // One event before the parse assigns ids: the externally visible
    // vocabulary (ids, timestamps, censored previews) is owned by
    // TurnEventInfo and fed from these drafts — no proof logic consumes
    // any of it.
    private sealed class Draft(
        int line,
        string kind,
        string timestamp,
        string tool,
        string label,
        string text)
    {
        public int Line { get; } = line;
        public string Kind { get; } = kind;
        public string Timestamp { get; } = timestamp;
        public string Tool { get; } = tool;

        // The ON-SITE content, already excerpted (a SendMessage's reported
        // message, a tool call's input, the assistant's turn text). Null
        // asserts NO content was read.
        public string Text { get; set; } = text;

        // The call's SUBJECT — the named thing the content is ABOUT (a
        // Write/Edit deliverable's file_path, NotebookEdit's notebook_path,
        // Read/Grep's path…), null at any site whose field set has no
        // subject. For a DENIED write the subject is the whole point: what
        // WAS declined.
        public string Subject { get; init; }

        // The label prefixes the text; either one alone stands by itself.
        public string Render() => label is null ? Text : Text is null ? label : $"{label}: {Text}";
    }

    // The user half of one record. Input: typed text on the record; a tool
    // companion's copy does not count.
    private readonly record struct UserRecord(bool Input, IReadOnlyList<string> SentOkTo, IReadOnlyList<string> Texts,
        IReadOnlyList<TurnFailedSend> FailedTo, IReadOnlyList<TurnJournalWrite> Journals)
    {
        public static readonly UserRecord None = new(false, [], [], [], []);
    }

    private sealed record ToolUse(string Name, string To, string Subject)
    {
        public JournalTarget Journal { get; init; }
    }

    // The write-side call sites the harness measures: the phase journal's
    // task and phase, or the issue journal's issue and work ordinal, each
    // with every declared entry kind the call carries.
    private sealed record JournalTarget(
        string TaskRef,
        int? PhaseNumber,
        IReadOnlyList<string> Kinds,
        string IssueRef = null,
        int? WorkOrdinal = null);
}
