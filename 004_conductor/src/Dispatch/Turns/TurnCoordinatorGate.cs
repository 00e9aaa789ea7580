using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Checks a turn's coordinator address against the live peer roster: presence of the named
/// coordinator, the caller's identity for that book (unmeasured or mismatched callers are rejected
/// with string codes), liveness readings of recorded coordinators, and the cross-session task lock.
/// Refusals name the live books and candidates.
/// </summary>
public static class TurnCoordinatorGate
{
    /// <summary>
    /// Whether the caller may stand as <paramref name="address"/>'s coordinator for an ordinary
    /// turn-writing verb.
    /// <list type="bullet">
    /// <item><description><c>null</c> — the address is not one live identity (presence refuses
    ///   that), or the caller passes;</description></item>
    /// <item><description><c>turn.dispatch.coordinator.caller.unmeasured</c> — the caller is not
    ///   measured and the book's folder holds more than one live coordinator;</description></item>
    /// <item><description><c>turn.dispatch.coordinator.caller.mismatch</c> — the caller measured a live
    ///   session that is not this book's coordinator (or, for a book without a session, whose own
    ///   rows carry another name).</description></item>
    /// </list>
    /// </summary>
    public static ConductorError? EvaluateCaller(
        string address, TurnCallerSession caller, IReadOnlyList<TurnPeer> peers)
    {
        IdentityMatch match = MatchIdentity(address, peers);
        if (match.Kind != IdentityKind.Single)
            return null; // presence already refuses an unknown or ambiguous book.

        return caller.IsMeasured
            ? MeasuredCaller(address, caller, match, peers)
            : UnmeasuredCaller(address, caller, match, peers);
    }

    private static ConductorError? MeasuredCaller(
        string address, TurnCallerSession caller, IdentityMatch identity, IReadOnlyList<TurnPeer> peers)
    {
        var own = peers.Where(p => p.HostAlive && IsCoordinatorCandidate(p.Kind)
                && string.Equals(p.SessionId, caller.SessionId, StringComparison.Ordinal)).ToList();
        string? bookSession = identity.SessionId;
        if (bookSession is not null)
        {
            return string.Equals(bookSession, caller.SessionId, StringComparison.Ordinal)
                ? null : Mismatch(address, bookSession, caller, own);
        }
        // Book without a session: the measured caller passes when it has no live rows of its own or
        // one of them carries this book's name.
        if (own.Count == 0 || own.Any(p => SameCoordinatorName(p.Name, address)))
            return null;
        return Mismatch(address, null, caller, own);
    }

    // The caller's process could not be verified (`caller.Reason` carries the diagnostic). The
    // book's rows must share one folder; more than one live coordinator in that folder leaves the
    // caller ambiguous and is refused with the candidates named.
    private static ConductorError? UnmeasuredCaller(
        string address, TurnCallerSession caller, IdentityMatch identity, IReadOnlyList<TurnPeer> peers)
    {
        var folders = identity.Rows.Select(r => r.Cwd)
            .Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (folders.Count != 1)
            return null;
        string folder = folders[0];
        var live = peers.Where(p => p.HostAlive && IsCoordinatorCandidate(p.Kind)
                && string.Equals(p.Cwd, folder, StringComparison.OrdinalIgnoreCase))
            .GroupBy(p => string.IsNullOrWhiteSpace(p.SessionId) ? "name:" + p.Name : p.SessionId, StringComparer.Ordinal)
            .Select(g => g.First()).ToList();
        if (live.Count <= 1)
            return null;
        var candidates = live.Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        string reason = caller.Reason ?? "context.absent";
        const string code = "turn.dispatch.coordinator.caller.unmeasured";
        return ConductorError.Rejected(code,
                ConductorMessages.Text(code,
                [("address", address), ("reason", reason),
                 ("folder", folder), ("count", live.Count), ("rows", ListRows(live))])) with
        {
            Extensions = ErrorParams.Of(("address", address), ("reason", reason),
                ("callerPid", caller.Pid), ("folder", folder), ("count", live.Count),
                ("candidates", candidates))
        };
    }

    private static ConductorError Mismatch(string address, string? declared, TurnCallerSession caller,
        IReadOnlyList<TurnPeer> own)
    {
        var names = own.Select(p => p.Name).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        string nameList = names.Length > 0
            ? string.Join(", ", names.Select(n => $"'{n}'"))
            : ConductorMessages.Text("turn.dispatch.coordinator.caller#part.name.none");
        const string code = "turn.dispatch.coordinator.caller.mismatch";
        return ConductorError.Rejected(code,
                ConductorMessages.Text(code,
                [("address", address),
                 ("declared", declared ?? ConductorMessages.Text("turn.dispatch.coordinator.caller#part.identity.none")),
                 ("callerSessionId", caller.SessionId), ("callerPid", caller.Pid),
                 ("callerNames", nameList)])) with
        {
            Extensions = ErrorParams.Of(("address", address), ("declaredSessionId", declared),
                ("callerSessionId", caller.SessionId), ("callerPid", caller.Pid),
                ("callerNames", names))
        };
    }
    /// <summary>
    /// Whether a peer of this kind can stand as a turn coordinator: every kind but background.
    /// </summary>
    public static bool IsCoordinatorCandidate(string kind)
        => !string.Equals(kind, "background", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether <paramref name="address"/> names a live coordinator: one live identity yields a note
    /// line; an ambiguous address refuses with the live rows; an unknown address refuses with the
    /// live candidates, unless the roster could not be read completely, which only warns.
    /// </summary>
    public static CoordinatorPresenceVerdict EvaluatePresence(
        string address, IReadOnlyList<TurnPeer> peers, IReadOnlyList<string> rosterWarnings)
    {
        string books = Books(peers);
        var identity = MatchIdentity(address, peers);
        if (identity.Kind == IdentityKind.Single)
        {
            var single = identity.Rows[0];
            string rows = identity.Rows.Count > 1
                ? ConductorMessages.Text("turn.note.coordinator.presence#part.rows.same",
                    ("count", identity.Rows.Count), ("sessionId", identity.SessionId))
                : ConductorMessages.Text("turn.note.coordinator.presence#part.row.single",
                    ("book", single.Target));
            string line = identity.SessionId is not null
                ? ConductorMessages.Text("turn.note.coordinator.presence#live",
                    ("address", address), ("rows", rows), ("books", books), ("sessionId", identity.SessionId))
                : ConductorMessages.Text("turn.note.coordinator.presence#live.anonymous",
                    ("address", address), ("rows", rows), ("books", books));
            return new CoordinatorPresenceVerdict(line, null, null, identity.SessionId);
        }

        if (identity.Kind == IdentityKind.Ambiguous)
        {
            string line = ConductorMessages.Text("turn.note.coordinator.presence#ambiguous",
                ("address", address), ("count", identity.Rows.Count), ("books", books));
            const string code = "turn.dispatch.coordinator.ambiguous";
            var err = ConductorError.Rejected(code,
                ConductorMessages.Text(code,
                    [("address", address), ("count", identity.Rows.Count), ("rows", ListRows(identity.Rows))]));
            return new CoordinatorPresenceVerdict(line, err, null, null);
        }

        if (rosterWarnings.Count > 0)
        {
            string line = ConductorMessages.Text("turn.note.coordinator.presence#unverified",
                    ("address", address), ("books", books), ("count", rosterWarnings.Count));
            const string warning = "turn.warning.presence.unverified";
            return new CoordinatorPresenceVerdict(line, null,
                    ConductorMessages.Text(warning,
                        [("address", address), ("count", rosterWarnings.Count)]), null);
        }

        string unlocated = ConductorMessages.Text("turn.note.coordinator.presence#absent",
            ("address", address), ("books", books));
        const string refused = "turn.dispatch.coordinator.not.live";
        var failure = ConductorError.Rejected(refused,
            ConductorMessages.Text(refused,
                [("address", address), ("books", books), ("candidates", LiveCandidates(peers))]));
        return new CoordinatorPresenceVerdict(unlocated, failure, null, null);
    }

    /// <summary>
    /// The book and working directory of <paramref name="address"/>'s live coordinator. Both are
    /// null when the live rows name no book or disagree about it; the folder is null when the rows
    /// disagree about the folder.
    /// </summary>
    public static (string? Target, string? Cwd) LocateCoordinator(
        string address, IReadOnlyList<TurnPeer> peers)
    {
        var rows = Match(address, peers);
        var targets = rows.Select(p => p.Target).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (targets.Count != 1)
            return (null, null);
        var folders = rows.Select(p => p.Cwd).Distinct(StringComparer.Ordinal).ToList();
        return (targets[0], folders.Count == 1 ? folders[0] : null);
    }

    /// <summary>Whether any live row of any kind carries <paramref name="address"/>.</summary>
    public static bool IsLiveInBook(string address, IReadOnlyList<TurnPeer> peers)
        => Match(address, peers, _ => true).Count > 0;

    /// <summary>
    /// Compares the book of <paramref name="address"/>'s live coordinator with the dispatch target:
    /// no live row or rows in diverging books only note it; the same book passes; a separate book
    /// is refused.
    /// </summary>
    public static CoordinatorTargetVerdict Evaluate(
        string address, string dispatchTarget, string lane, IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings)
    {
        string books = Books(peers);
        string blocked = rosterWarnings.Count > 0
            ? ConductorMessages.Text("turn.note.coordinator.target#part.blocked", ("count", rosterWarnings.Count))
            : string.Empty;
        var rows = Match(address, peers);
        if (rows.Count == 0)
        {
            return new CoordinatorTargetVerdict(null,
                ConductorMessages.Text("turn.note.coordinator.target#absent",
                    ("address", address), ("books", books), ("blocked", blocked)), null);
        }

        var targets = rows.Select(p => p.Target).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (targets.Count > 1)
        {
            return new CoordinatorTargetVerdict(null,
                ConductorMessages.Text("turn.note.coordinator.target#diverged",
                    ("address", address), ("count", rows.Count),
                    ("targets", string.Join(", ", targets.OrderBy(t => t, StringComparer.Ordinal))),
                    ("blocked", blocked)), null);
        }

        string book = targets[0];
        string counted = ConductorMessages.Text("turn.note.coordinator.target#part.counted",
            ("count", rows.Count), ("book", book), ("books", books), ("blocked", blocked));
        if (string.Equals(book, dispatchTarget, StringComparison.OrdinalIgnoreCase))
        {
            return new CoordinatorTargetVerdict(book,
                ConductorMessages.Text("turn.note.coordinator.target#same",
                    ("address", address), ("counted", counted), ("target", dispatchTarget)), null);
        }

        string line = ConductorMessages.Text("turn.note.coordinator.target#separate",
            ("address", address), ("counted", counted), ("target", dispatchTarget));
        const string code = "turn.dispatch.coordinator.target.mismatch";
        return new CoordinatorTargetVerdict(book, line,
            ConductorError.Rejected(code,
                ConductorMessages.Text(code,
                    ("target", dispatchTarget), ("address", address), ("coordinator", book),
                    ("lane", lane), ("counted", counted), ("where", LaneSeatLedger.Home))));
    }

    private static IdentityMatch MatchIdentity(string address, IReadOnlyList<TurnPeer> peers)
    {
        var rows = Match(address, peers);
        if (rows.Count == 0)
            return new IdentityMatch(IdentityKind.None, null, rows);
        if (rows.Count == 1)
            return new IdentityMatch(IdentityKind.Single,
                string.IsNullOrWhiteSpace(rows[0].SessionId) ? null : rows[0].SessionId, rows);

        bool anonymous = rows.Any(r => string.IsNullOrWhiteSpace(r.SessionId));
        var sessions = rows.Where(r => !string.IsNullOrWhiteSpace(r.SessionId))
            .Select(r => r.SessionId!).Distinct(StringComparer.Ordinal).ToList();
        return anonymous || sessions.Count != 1
            ? new IdentityMatch(IdentityKind.Ambiguous, null, rows)
            : new IdentityMatch(IdentityKind.Single, sessions[0], rows);
    }

    private static string ListRows(IReadOnlyList<TurnPeer> rows)
        => string.Join("; ", rows
            .OrderBy(p => p.Name, StringComparer.Ordinal)
            .ThenBy(p => p.Target, StringComparer.Ordinal)
            .Select(p => string.IsNullOrWhiteSpace(p.SessionId)
                ? ConductorMessages.Text("turn.note.coordinator.row#anonymous",
                    ("name", p.Name), ("book", p.Target))
                : ConductorMessages.Text("turn.note.coordinator.row",
                    ("name", p.Name), ("book", p.Target), ("sessionId", p.SessionId))));

    /// <summary>
    /// Resolves <paramref name="currentName"/> to its live coordinator's session handle: an
    /// ambiguous name refuses with the rows, an absent name yields only a note naming the live
    /// candidates, and a name-only row resolves without a handle.
    /// </summary>
    public static CoordinatorIdentityVerdict ResolveCoordinatorIdentity(
        string currentName, IReadOnlyList<TurnPeer> peers, IReadOnlyList<string> rosterWarnings)
    {
        string books = Books(peers);
        var bookList = BookList(peers);
        var identity = MatchIdentity(currentName, peers);
        if (identity.Kind == IdentityKind.Ambiguous)
        {
            string line = ConductorMessages.Text("turn.note.coordinator.identity#ambiguous",
                ("name", currentName), ("books", books), ("count", identity.Rows.Count));
            var evidence = CodedText.Of("turn.coordinator.resolution.ambiguous", line,
                ("name", currentName), ("books", bookList), ("count", identity.Rows.Count));
            const string code = "turn.coordinator.query.ambiguous";
            var err = ConductorError.Rejected(code,
                ConductorMessages.Text(code,
                    [("name", currentName), ("count", identity.Rows.Count), ("rows", ListRows(identity.Rows))]));
            return new CoordinatorIdentityVerdict(null, evidence, err);
        }

        if (identity.Kind == IdentityKind.None)
        {
            return new CoordinatorIdentityVerdict(null,
                rosterWarnings.Count == 0
                    ? CodedText.Of("turn.coordinator.resolution.absent",
                        ConductorMessages.Text("turn.note.coordinator.identity#absent",
                            [("name", currentName), ("books", books),
                             ("candidates", LiveCandidates(peers))]),
                        ("name", currentName), ("books", bookList), ("candidates", LiveCandidateNames(peers)))
                    : CodedText.Of("turn.coordinator.resolution.absent.unread",
                        ConductorMessages.Text("turn.note.coordinator.identity#absent.unread",
                            [("name", currentName), ("books", books),
                             ("count", rosterWarnings.Count), ("candidates", LiveCandidates(peers))]),
                        ("name", currentName), ("books", bookList),
                        ("count", rosterWarnings.Count), ("candidates", LiveCandidateNames(peers))),
                null);
        }

        string? handle = identity.SessionId;
        CodedText carrier = identity.SessionId is not null
            ? identity.Rows.Count <= 1
                ? CodedText.Of("turn.coordinator.resolution.resolved",
                    ConductorMessages.Text("turn.note.coordinator.identity",
                        [("name", currentName), ("sessionId", identity.SessionId), ("books", books)]),
                    ("name", currentName), ("sessionId", identity.SessionId), ("books", bookList))
                : CodedText.Of("turn.coordinator.resolution.resolved.rows",
                    ConductorMessages.Text("turn.note.coordinator.identity#rows",
                        [("name", currentName), ("sessionId", identity.SessionId),
                         ("books", books), ("count", identity.Rows.Count)]),
                    ("name", currentName), ("sessionId", identity.SessionId),
                    ("books", bookList), ("count", identity.Rows.Count))
            : CodedText.Of("turn.coordinator.resolution.anonymous",
                ConductorMessages.Text("turn.note.coordinator.identity#anonymous",
                    ("name", currentName)), ("name", currentName));
        return new CoordinatorIdentityVerdict(handle, carrier, null);
    }

    /// <summary>
    /// Open ledger turns whose coordinator address differs from <paramref name="declared"/>, except
    /// those a different, live session demonstrably owns while the incoming handle is verified.
    /// </summary>
    public static IReadOnlyList<string> StaleAddressTurns(
        string declared, string? incomingSessionId, IReadOnlyList<TurnLedgerEntry> open,
        IReadOnlyList<TurnPeer> peers, IReadOnlyList<string> rosterWarnings)
    {
        return open
            .Where(e => !string.IsNullOrWhiteSpace(e.CoordinatorAddress))
            .Where(e => !string.Equals(BareAddress(e.CoordinatorAddress!), BareAddress(declared), StringComparison.Ordinal))
            .Select(e => (Entry: e, Reading: MeasureCoordinator(e.CoordinatorAddress, e.CoordinatorSessionId, peers, rosterWarnings)))
            .Where(r => !IsLiveForeignOwner(r.Entry, r.Reading, incomingSessionId))
            .Select(r => ConductorMessages.Text("turn.note.coordinator.stale.turn",
                [("turnId", r.Entry.TurnId), ("project", r.Entry.Project), ("address", r.Entry.Address()),
                 ("lane", r.Entry.Lane), ("target", r.Entry.Target),
                 ("coordinator", r.Entry.CoordinatorAddress), ("liveness", LivenessLabel(r.Reading))]))
            .ToList();
    }

    /// <summary>
    /// Whether a different, live session holds the entry while the incoming caller presents a
    /// verified session of its own.
    /// </summary>
    private static bool IsLiveForeignOwner(TurnLedgerEntry entry, CoordinatorReading reading,
        string? incomingSessionId)
        => incomingSessionId is not null
           && !string.IsNullOrWhiteSpace(entry.CoordinatorSessionId)
           && !string.Equals(entry.CoordinatorSessionId, incomingSessionId, StringComparison.Ordinal)
           && IsLive(reading);

    private static bool IsLive(CoordinatorReading reading)
        => reading.Liveness is "canli" or "canli-ad-degisti";

    /// <summary>The report-facing label of a coordinator's current state, naming a new name when renamed.</summary>
    public static string LivenessLabel(CoordinatorReading reading)
        => reading.CurrentName is not null
            ? ConductorMessages.Text("turn.note.coordinator.liveness#renamed",
                ("liveness", reading.Liveness), ("current", reading.CurrentName))
            : reading.Liveness;

    /// <summary>
    /// Reads a recorded coordinator's liveness. A session handle wins over the name (a live row
    /// under another name reads as renamed); without a handle the name is matched against live rows.
    /// When nothing is found, an incompletely read roster makes the reading unmeasured.
    /// </summary>
    public static CoordinatorReading MeasureCoordinator(
        string? address, string? coordinatorSessionId, IReadOnlyList<TurnPeer> peers,
        IReadOnlyList<string> rosterWarnings)
    {
        if (!string.IsNullOrWhiteSpace(coordinatorSessionId))
        {
            var byId = MatchById(coordinatorSessionId, peers);
            if (byId is not null)
                return SameCoordinatorName(byId.Name, address ?? "")
                    ? new CoordinatorReading("canli", null)
                    : new CoordinatorReading("canli-ad-degisti", byId.Name);
            return rosterWarnings.Count == 0
                ? new CoordinatorReading("defterde-yok", null)
                : new CoordinatorReading("olculemedi", null);
        }

        var live = Match(address ?? "", peers);
        if (live.Count == 0)
            return rosterWarnings.Count == 0
                ? new CoordinatorReading("defterde-yok", null)
                : new CoordinatorReading("olculemedi", null);
        return new CoordinatorReading("canli", null);
    }

    // Only a live coordinator-candidate row carrying exactly this session handle counts.
    private static TurnPeer? MatchById(string sessionId, IReadOnlyList<TurnPeer> peers)
        => peers.FirstOrDefault(p => p.HostAlive && IsCoordinatorCandidate(p.Kind)
            && string.Equals(p.SessionId, sessionId, StringComparison.Ordinal));

    /// <summary>Live coordinator-candidate rows under <paramref name="address"/>.</summary>
    private static IReadOnlyList<TurnPeer> Match(string address, IReadOnlyList<TurnPeer> peers)
        => Match(address, peers, p => IsCoordinatorCandidate(p.Kind));

    /// <summary>Whether the peer's name is the address itself or its bare name.</summary>
    private static bool SameCoordinatorName(string peerName, string address)
        => string.Equals(peerName, address, StringComparison.Ordinal)
            || string.Equals(peerName, BareName(address), StringComparison.Ordinal);

    private static IReadOnlyList<TurnPeer> Match(
        string address, IReadOnlyList<TurnPeer> peers, Func<TurnPeer, bool> admit)
    {
        var live = peers.Where(p => p.HostAlive && admit(p)).ToList();
        var exact = live.Where(p => string.Equals(p.Name, address, StringComparison.Ordinal)).ToList();
        if (exact.Count > 0) return exact;

        // A display-suffixed address is a request to disambiguate the exact same coordinator, not
        // to search the whole book for any possible live sibling.
        string? bare = BareName(address);
        return bare is null
            ? new List<TurnPeer>()
            : live.Where(p => string.Equals(p.Name, bare, StringComparison.Ordinal)).ToList();
    }

    private static string Books(IReadOnlyList<TurnPeer> peers)
    {
        var books = BookList(peers);
        return books.Count > 0
            ? string.Join(", ", books)
            : ConductorMessages.Text("turn.note.coordinator#part.books.none");
    }

    private static IReadOnlyList<string> BookList(IReadOnlyList<TurnPeer> peers)
        => peers.Select(p => p.Target).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.Ordinal).ToList();

    private static IReadOnlyList<string> LiveCandidateNames(IReadOnlyList<TurnPeer> peers)
        => peers.Where(p => p.HostAlive && IsCoordinatorCandidate(p.Kind))
            .Select(p => p.Name).Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal).ToList();

    private static string LiveCandidates(IReadOnlyList<TurnPeer> peers)
    {
        var names = peers.Where(p => p.HostAlive && IsCoordinatorCandidate(p.Kind))
            .Select(p => $"'{p.Name}' ({p.Target})")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        return names.Count > 0
            ? string.Join(", ", names)
            : ConductorMessages.Text("turn.note.coordinator#part.candidates.none");
    }

    /// <summary>
    /// The name half of a display-suffixed window address, or null when the address is a bare
    /// name (or empty): strips a trailing ` [...]` suffix.
    /// </summary>
    public static string? BareName(string address)
    {
        string trimmed = (address ?? string.Empty).TrimEnd();
        if (!trimmed.EndsWith(']'))
            return null;

        int open = trimmed.LastIndexOf(" [", StringComparison.Ordinal);
        if (open <= 0)
            return null;

        string bare = trimmed[..open].TrimEnd();
        return bare.Length > 0 ? bare : null;
    }

    /// <summary>
    /// The ledger/roster join key for an address: the bare name of a display-suffixed address,
    /// otherwise the trimmed address itself.
    /// </summary>
    public static string BareAddress(string address)
        => BareName(address) ?? (address ?? string.Empty).Trim();

    /// <summary>
    /// Cross-session lock on one task's open turns, keyed by their recorded coordinator sessions.
    /// When the requester already holds the task, other live owners are only a warning; otherwise a
    /// live foreign owner refuses a verified requester. Owners whose liveness cannot be measured
    /// refuse a verified requester and warn an unverified one; with no live owner left, the open
    /// turns are offered for takeover.
    /// </summary>
    public static CoordinatorLockVerdict EvaluateTaskLock(
        string project, int taskNumber, string? incomingSessionId,
        IReadOnlyList<TurnLedgerEntry> open, IReadOnlyList<TurnPeer> peers, IReadOnlyList<string> rosterWarnings)
    {
        var scope = open
            .Where(e => string.Equals(e.Project, project, StringComparison.OrdinalIgnoreCase))
            .Where(e => e.TaskNumber == taskNumber)
            .Where(e => !string.IsNullOrWhiteSpace(e.CoordinatorSessionId))
            .ToList();
        if (scope.Count == 0)
            return new CoordinatorLockVerdict(null, null, null);

        string scopeLabel = ConductorMessages.Text("turn.warning.lock#part.scope",
            ("project", project), ("task", taskNumber));
        var owners = scope.GroupBy(e => e.CoordinatorSessionId!, StringComparer.Ordinal)
            .Select(g => new
            {
                SessionId = g.Key,
                Reading = MeasureCoordinator(g.First().CoordinatorAddress ?? "", g.Key, peers, rosterWarnings),
                Turns = g.ToList(),
            }).ToList();
        var live = owners.Where(o => IsLive(o.Reading)).ToList();
        var unmeasured = owners.Where(o => o.Reading.Liveness == "olculemedi")
            .Where(o => !string.Equals(o.SessionId, incomingSessionId, StringComparison.Ordinal)).ToList();
        bool incomingLive = incomingSessionId is not null && owners.Any(o =>
            string.Equals(o.SessionId, incomingSessionId, StringComparison.Ordinal)
            && (IsLive(o.Reading) || o.Reading.Liveness == "olculemedi"));
        var others = incomingSessionId is null ? live
            : live.Where(o => !string.Equals(o.SessionId, incomingSessionId, StringComparison.Ordinal)).ToList();

        if (incomingLive)
        {
            if (others.Count == 0) return new CoordinatorLockVerdict(null, null, null);
            string names = string.Join(", ", others.Select(o => $"'{o.SessionId}' [{LivenessLabel(o.Reading)}]"));
            const string code = "turn.warning.lock.foreign.live";
            return new CoordinatorLockVerdict(null, null,
                ConductorMessages.Text(code,
                    [("scope", scopeLabel), ("sessionId", incomingSessionId), ("others", names)]));
        }

        var holder = incomingSessionId is null ? null : others.FirstOrDefault();
        if (holder is not null)
        {
            string turns = string.Join("; ", holder.Turns.Select(TurnLine));
            const string code = "turn.dispatch.coordinator.task.locked";
            return new CoordinatorLockVerdict(
                ConductorError.Conflict(code,
                    ConductorMessages.Text(code,
                        [("scope", scopeLabel), ("sessionId", holder.SessionId),
                         ("liveness", LivenessLabel(holder.Reading)), ("turns", turns)])), null, null);
        }

        // An unverified requester cannot be matched against the live owners: it only hears how many
        // there are.
        if (incomingSessionId is null && live.Count > 0)
        {
            const string code = "turn.warning.lock.unmeasured";
            return new CoordinatorLockVerdict(null, null,
                ConductorMessages.Text(code,
                    [("scope", scopeLabel), ("count", live.Count)]));
        }

        // Owners whose liveness could not be measured: a verified requester is refused as
        // indeterminate, an unverified one is warned.
        if (unmeasured.Count > 0)
        {
            string ownerNames = string.Join(", ", unmeasured.Select(o => "'" + o.SessionId + "'"));
            string turns = string.Join("; ", unmeasured.SelectMany(o => o.Turns).Select(TurnLine));
            string warnings = string.Join(" | ", rosterWarnings);
            if (incomingSessionId is not null)
            {
                const string code = "turn.dispatch.coordinator.task.lock.unmeasured";
                return new CoordinatorLockVerdict(
                    ConductorError.Instrument(code,
                        ConductorMessages.Text(code,
                            [("scope", scopeLabel), ("owners", ownerNames), ("turns", turns),
                             ("rosterWarnings", warnings)])), null, null);
            }

            const string warning = "turn.warning.lock.owner.unmeasured";
            return new CoordinatorLockVerdict(null, null,
                ConductorMessages.Text(warning,
                    [("scope", scopeLabel), ("owners", ownerNames), ("turns", turns),
                     ("rosterWarnings", warnings)]));
        }

        // No live owner remains: the open turns can be taken over.
        if (live.Count == 0)
        {
            string turns = string.Join("; ", owners.SelectMany(o => o.Turns).Select(TurnLine));
            return new CoordinatorLockVerdict(null,
                ConductorMessages.Text("turn.warning.lock.takeover",
                    [("scope", scopeLabel), ("turns", turns)]), null);
        }

        return new CoordinatorLockVerdict(null, null, null);
    }

    private static string TurnLine(TurnLedgerEntry e)
        => ConductorMessages.Text("turn.note.coordinator.turn.line",
            [("turnId", e.TurnId), ("address", e.Address()), ("lane", e.Lane), ("target", e.Target)]);

    private sealed record IdentityMatch(IdentityKind Kind, string? SessionId, IReadOnlyList<TurnPeer> Rows);

    private enum IdentityKind
    {
        None = 0,
        Single = 1,
        Ambiguous = 2,
    }
}
