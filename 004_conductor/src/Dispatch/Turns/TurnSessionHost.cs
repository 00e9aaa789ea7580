using System.ComponentModel;
using System.IO;
using PriroTec.AgentCli;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Supporting machinery for <see cref="ITurnSessionDriver"/>: it supplies <b>how</b> to observe and reply
/// - launch resolution, process invocation, transcript retrieval, and the local/WSL transcript
/// measurement primitives - but it interprets <b>no</b> agent wire format: roster parsing,
/// transcript paths, transcript records and subagent usage all come from the active driver.
/// </summary>
public sealed class TurnSessionHost(
    IProcessRunner processRunner,
    ILaneSeatStore laneSeats,
    IMachineSettingsStore machine,
    IRunnerPathStore runnerPaths,
    IOptions<ConductorOptions> options,
    TimeProvider clock,
    ITurnSessionDriver driver)
{
    private readonly TurnTranscriptCache transcripts = new(() => driver.TranscriptRecords(null), 32);

    private ConductorOptions Opt => options.Value;

    /// <summary>The active driver. The host touches it for launcher vocabulary and transcript plumbing only.</summary>
    internal ITurnSessionDriver Driver => driver;

    private LaunchDefaults Defaults() => LaunchDefaults.Of(Opt, machine, runnerPaths);

    /// <summary>
    /// Resolve the repository the launcher derives roots from. Errors are returned as text,
    /// never thrown, so an unmeasurable root degrades the turn instead of failing it.
    /// </summary>
    internal async Task<(string? Root, string? Error)> MeasureRepoRootAsync(
        string appPath, CancellationToken ct)
    {
        try
        {
            var git = await RunGitAsync(["rev-parse", "--show-toplevel"], appPath, ct);
            if (git.Success && git.Stdout.Trim() is { Length: > 0 } root)
                return (Path.GetFullPath(root.Trim()), null);

            var detail = ConductorMessages.Text("turn.note.repo.root#exit", ("path", appPath), ("exitCode", git.ExitCode), ("tail", Tail(git.Stderr, git.Stdout)));
            return (null, detail);
        }
        catch (Exception e) when (ExpectedFailures.IsExpected(e))
        {
            return (null, ConductorMessages.Text("turn.note.repo.root#error", ("path", appPath), ("error", e.Message)));
        }
    }

    /// <summary>
    /// HEAD of <paramref name="workingDirectory" />. <c>null</c> when it is not a repository or
    /// git reports nothing.
    /// </summary>
    internal async Task<string?> ReadHeadAsync(string workingDirectory, CancellationToken ct)
    {
        var result = await RunGitAsync(["rev-parse", "HEAD"], workingDirectory, ct);
        var head = result.Stdout.Trim();
        return result.Success && head.Length > 0 ? head : null;
    }

    /// <summary>
    /// Run one leg's argv and capture its output, translating a non-zero exit or an
    /// unstartable launcher into a failure line instead of a thrown error.
    /// </summary>
    internal async Task<(string? Transcript, string? Failure)> TryRunLegAsync(
        LaunchCommand cmd, string code, CancellationToken ct)
    {
        try
        {
            var result = await RunProcessAsync(cmd, null, null, ct);
            return result.Success
                ? (result.Stdout, null)
                : (null, $"{code}: exit {result.ExitCode}: {Tail(result.Stderr, result.Stdout)}");
        }
        catch (ConductorException e)
        {
            return (null, code + ": " + e.CodedMessage);
        }
    }

    /// <summary>Resolve a lane to the launcher invocation that addresses it.</summary>
    internal LaneLaunch ResolveLaunch(string project, string lane) =>
        LaneLaunchResolver.Resolve(Defaults(), laneSeats.Load(), project, lane);

    /// <summary>
    /// Resolve the launch setup that observes or addresses one stored turn: the lane's current
    /// setup when it matches the recorded target, otherwise the single setup with that target.
    /// </summary>
    internal LaneLaunch SetupForTurn(TurnView turn) => SetupForTurn(turn.Id, turn.Lane, turn.Target);

    /// <summary>
    /// Setup resolution from a record's raw lane/target values. No match, or more than one,
    /// is rejected.
    /// </summary>
    internal LaneLaunch SetupForTurn(string turnId, string? turnLane, string? turnTarget)
    {
        var lanes = laneSeats.Load();
        var defaults = Defaults();
        var current = string.IsNullOrWhiteSpace(turnLane)
            ? null
            : LaneLaunchResolver.Resolve(defaults, lanes, null, turnLane!);

        // The lane's current setup already is the recorded one: present it.
        if (current is { Ok: true }
            && (string.IsNullOrWhiteSpace(turnTarget)
                || string.Equals(current.Target.ToString(), turnTarget, StringComparison.OrdinalIgnoreCase)))
            return current;

        var matches = LaneLaunchResolver.DistinctSetups(defaults, lanes)
            .Where(x => x.Ok && string.Equals(x.Target.ToString(), turnTarget, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matches.Count == 1) return matches[0];

        var where = ConductorMessages.Text("turn.target#part.none");
        throw matches.Count > 1
            ? ConductorException.Rejected("turn.target.ambiguous", ConductorMessages.Text("turn.target.ambiguous", ("turnId", turnId), ("target", turnTarget), ("count", matches.Count), ("lane", turnLane ?? where)))
            : ConductorException.Rejected("turn.target.unresolved", ConductorMessages.Text("turn.target.unresolved", ("turnId", turnId), ("lane", turnLane ?? where), ("target", turnTarget ?? where), ("where", LaneSeatLedger.Home)));
    }

    /// <summary>
    /// The machine's default target, read fresh for the launcher's failure lines. The
    /// settings read is itself a failure surface, so it is wrapped: noting the unset default must
    /// not replace the original launch error with a settings one.
    /// </summary>
    private string DescribeDefaultTarget()
    {
        try
        {
            var settingsPath = machine.Get("runner.target.default");
            return string.IsNullOrWhiteSpace(settingsPath)
                ? ConductorMessages.Text("turn.cli.unavailable#part.default.unset")
                : $"'{settingsPath}'";
        }
        catch (Exception e) when (ExpectedFailures.IsExpected(e))
        {
            return ConductorMessages.Text("turn.cli.unavailable#part.default.unmeasured", ("error", e.Message));
        }
    }

    /// <summary>Shape of every driver-observation call: a failed observation states the launcher exit and whatever output it left.</summary>
    private async Task<string> RunClaudeAsync(LaunchCommand cmd, CancellationToken ct)
    {
        var result = await RunProcessAsync(cmd, null, null, ct);
        if (!result.Success)
            throw ConductorException.Instrument(
                "turn.cli.failed",
                ConductorMessages.Text("turn.cli.failed", ("exitCode", result.ExitCode), ("tail", Tail(result.Stderr, result.Stdout))));
        return result.Stdout;
    }

    /// <summary>
    /// Run a launcher leg, shared by the Windows and bridge paths. A launcher that cannot be
    /// started is reported with the configured command, the bridge names and the machine's
    /// default target.
    /// </summary>
    internal async Task<ProcessResult> RunProcessAsync(LaunchCommand cmd, string? workingDirectory, IReadOnlyDictionary<string, string?>? env, CancellationToken ct)
    {
        try
        {
            return await processRunner.RunAsync(cmd.FileName, cmd.Arguments,
                workingDirectory, env, null, null, ct);
        }
        catch (Win32Exception e)
        {
            throw ConductorException.Instrument(
                "turn.cli.unavailable",
                ConductorMessages.Text("turn.cli.unavailable",
                    ("file", cmd.FileName), ("error", e.Message),
                    ("command", Opt.Runner.Command),
                    ("bridge", "claude"),
                    ("wsl", "wsl"),
                    ("claudePath", Defaults().ClaudePath),
                    ("defaultKey", "runner.target.default"),
                    ("defaultTarget", DescribeDefaultTarget())),
                e);
        }
    }

    /// <summary>Run git with the shared process fallbacks.</summary>
    internal Task<ProcessResult> RunGitAsync(IReadOnlyList<string> args, string? workingDirectory, CancellationToken ct) =>
        RunGitAsync(args, workingDirectory, null, ct);

    /// <summary>
    /// Run git, translating an unstartable git into process guidance.
    /// <paramref name="environment"/> names extra variables for the git process.
    /// </summary>
    internal async Task<ProcessResult> RunGitAsync(IReadOnlyList<string> args, string? workingDirectory, IReadOnlyDictionary<string, string?>? environment, CancellationToken ct)
    {
        try
        {
            return await processRunner.RunAsync("git", args, workingDirectory, environment, null, null, ct);
        }
        catch (Win32Exception e)
        {
            throw ConductorException.Instrument(
                "turn.git.unavailable",
                ConductorMessages.Text("turn.git.unavailable", ("error", e.Message)),
                e);
        }
    }

    /// <summary>The failure tail of a process result: stderr, or failing that stdout, trimmed to its last 400 characters.</summary>
    internal static string Tail(string primary, string fallback)
    {
        var text = string.IsNullOrWhiteSpace(primary) ? fallback : primary;
        text = (text ?? "").Trim();
        return text.Length > 400 ? text[^400..] : text;
    }

    /// <summary>The distinct roster setups.</summary>
    internal IReadOnlyList<LaneLaunch> RosterSetups()
    {
        return LaneLaunchResolver.DistinctSetups(Defaults(), laneSeats.Load());
    }

    /// <summary>
    /// Read every addressable setup's roster and parse it into turns, with the warnings as plain text.
    /// </summary>
    internal async Task<(IReadOnlyList<TurnView> Turns, IReadOnlyList<TurnPeer> Peers, IReadOnlyList<string> Warnings, IReadOnlySet<string> MeasuredTargets)> ReadRosterAsync(
        bool includeCompleted, CancellationToken ct)
    {
        var (turns, peers, warnings, measured) = await ReadRosterCodedAsync(includeCompleted, ct);
        return (turns, peers, warnings.Select(w => w.Text).ToList(), measured);
    }

    /// <summary>
    /// Every observed failure carried with its code. With <paramref name="partial"/>, an instrument
    /// failure on one setup becomes a warning naming that setup, and the other setups' reads are kept.
    /// </summary>
    internal async Task<(
        IReadOnlyList<TurnView> Turns,
        IReadOnlyList<TurnPeer> Peers,
        IReadOnlyList<CodedText> Warnings,
        IReadOnlySet<string> MeasuredTargets)> ReadRosterCodedAsync(bool includeCompleted, CancellationToken ct,
            bool partial = false)
    {
        var now = clock.GetUtcNow();
        var turns = new List<TurnView>();
        var peers = new List<TurnPeer>();
        var warnings = new List<CodedText>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var measured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        ConductorException? firstFailure = null;

        foreach (var setup in RosterSetups())
        {
            if (!setup.Ok)
            {
                warnings.Add(CodedText.Of("turn.roster.warning.unread",
                    ConductorMessages.Text("turn.warning.session.roster.unread", ("failure", setup.Failure)),
                    ("failure", setup.Failure?.Message), ("failureCode", setup.Failure?.Code)));
                continue;
            }
            var target = setup.Target.ToString().ToLowerInvariant();
            string raw;
            try
            {
                raw = await RunClaudeAsync(driver.Roster(setup, includeCompleted), ct);
            }
            catch (ConductorException failure) when (partial && failure.Kind == ConductorErrorKind.Instrument)
            {
                // A partial read names the setup that broke rather than losing the
                // other setups' observations; the failure keeps its code.
                warnings.Add(CodedText.Of("turn.roster.warning.unread",
                    ConductorMessages.Text("turn.warning.session.roster.target.unread", ("target", target), ("failure", failure.Message)),
                    ("failure", failure.Message), ("failureCode", failure.Code)));
                firstFailure ??= failure;
                continue;
            }

            var rows = driver.ParseRoster(raw);
            var aliveness = await ProbeTranscriptsAsync(setup, rows, ct);
            measured.Add(target);
            for (var i = 0; i < rows.Count; i++)
            {
                var name = rows[i].Name;
                if (name is not null && !string.IsNullOrWhiteSpace(name))
                {
                    var pid = rows[i].Pid;
                    peers.Add(new TurnPeer(name, rows[i].Kind, target,
                        pid is > 0, rows[i].SessionId, rows[i].Cwd));
                }
                if (string.IsNullOrWhiteSpace(rows[i].Id)) continue;
                var turn = TurnRoster.Classify(rows[i], now, aliveness[i], target);
                if (seen.Add(turn.Id)) turns.Add(turn);
            }
        }

        // A read that measured nothing at all still raises.
        if (firstFailure is not null && measured.Count == 0)
            throw firstFailure;
        return (turns, peers, warnings, measured);
    }

    /// <summary>
    /// Batch the idle-session transcript probe: one round for all candidates. Null per row on any
    /// failure: an unmeasurable transcript proves nothing.
    /// </summary>
    private async Task<IReadOnlyList<long?>> ProbeTranscriptsAsync(
        LaneLaunch setup, IReadOnlyList<TurnEntry> entries, CancellationToken ct)
    {
        var result = new long?[entries.Count];

        var candidates = Enumerable.Range(0, entries.Count)
            .Where(i => entries[i].Pid is > 0
                        && string.Equals(entries[i].Status?.Trim(), "idle", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(entries[i].SessionId)
                        && !string.IsNullOrWhiteSpace(entries[i].Cwd))
            .ToList();
        if (candidates.Count == 0) return result;

        try
        {
            var paths = candidates
                .Select(i => driver.TranscriptPath(entries[i].Cwd, entries[i].SessionId!)).ToList();
            IReadOnlyList<long>? sizes;
            if (setup.Target == LaunchTarget.Windows)
            {
                // Local targets skip WSL entirely and stat the files directly.
                sizes = ProbeLocalTranscripts(paths);
            }
            else
            {
                var probe = await RunProcessAsync(
                    new LaunchCommand(setup.BridgeCommand, WslBridge.BashLc(TurnTranscript.ProbeScript(paths))),
                    null, null, ct);
                if (!probe.Success) return result;
                sizes = TurnTranscript.ParseProbe(probe.Stdout, candidates.Count);
            }
            if (sizes is null) return result;
            for (var i = 0; i < candidates.Count; i++) result[candidates[i]] = sizes[i];
        }
        catch (Exception e) when (ExpectedFailures.IsExpected(e))
        {
            // Aliveness is advisory: a probe that cannot run leaves every row unmeasured.
        }
        return result;
    }

    /// <summary>
    /// Measure one session's transcript size, locally for Windows targets and through the WSL
    /// bridge otherwise. <c>null</c> when unaddressed or unmeasurable.
    /// </summary>
    internal async Task<long?> MeasureTranscriptAsync(
        LaneLaunch setup, string? cwd, string? sessionId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(cwd) || string.IsNullOrWhiteSpace(sessionId)) return null;
        try
        {
            var path = driver.TranscriptPath(cwd!, sessionId!);
            if (setup.Target == LaunchTarget.Windows)
                return ProbeLocalTranscripts([path])[0];
            var bash = TurnTranscript.ProbeScript([path]);
            var result = await RunProcessAsync(new LaunchCommand(setup.BridgeCommand, WslBridge.BashLc(bash)), null, null, ct);
            IReadOnlyList<long>? sizes;
            return result.Success && (sizes = TurnTranscript.ParseProbe(result.Stdout, 1)) is [var size] ? size : null;
        }
        catch (Exception e) when (ExpectedFailures.IsExpected(e))
        {
            return null;
        }
    }

    /// <summary>
    /// The host's stat primitive for local transcript probes: split each home-relative path against
    /// <see cref="ClaudeConfigDirectory.ForCurrentUser" /> and ask <see cref="TurnTranscript.ProbeLocal"/>
    /// for each in-config path.
    /// </summary>
    // Izin katmanlarinin Claude dizinleri: bu makinedeki kullanicinin Claude config dizini.
    internal IReadOnlyList<string> ProjectClaudeDirectories(string scope) => [ClaudeConfigDirectory.ForCurrentUser().Path];

    private static IReadOnlyList<long> ProbeLocalTranscripts(IReadOnlyList<string> homeRelatives)
    {
        var split = homeRelatives.Select(ClaudeConfigDirectory.ForCurrentUser().Split).ToList();
        if (split.Count == 0) return Array.Empty<long>();
        return TurnTranscript.ProbeLocal(split[0].Base, split.Select(s => s.Subdirectory));
    }

    /// <summary>
    /// Find a session's transcript and read it through the digest cache, locally for Windows
    /// targets and through one WSL round trip otherwise. Records come from
    /// <see cref="ITurnSessionDriver.TranscriptRecords"/>. An unreadable transcript returns a note,
    /// never a throw.
    /// </summary>
    internal async Task<TurnTranscriptLoad> LoadTranscriptAsync(
        string turnId, string? sessionId, string? cwd, string? lane, string? target,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(cwd))
        {
            const string headline = "unmeasured";
            var note = ConductorMessages.Text("turn.note.transcript#unaddressed");
            return new TurnTranscriptLoad(
                new TurnTranscriptReading(headline, null, null, note),
                null);
        }

        var relative = driver.TranscriptPath(cwd!, sessionId!);
        Func<ITurnTranscriptRecords> records = () => driver.TranscriptRecords(sessionId);

        try
        {
            if (string.Equals(target, "windows", StringComparison.OrdinalIgnoreCase))
                return await LoadLocalAsync(relative, records, ct);

            var setup = SetupForTurn(turnId, lane, target);
            if (setup.Target == LaunchTarget.Windows)
                return await LoadLocalAsync(relative, records, ct);

            // One WSL round trip; stdout is the encoded read.
            var bash = TurnTranscript.ReadScript(relative);
            var read = await RunProcessAsync(
                new LaunchCommand(setup.BridgeCommand, WslBridge.BashLc(bash)), null, null, ct);
            if (!read.Success)
            {
                const string headline = "unmeasured";
                var note = ConductorMessages.Text("turn.note.transcript#script.failed", ("exitCode", read.ExitCode), ("tail", Tail(read.Stderr, read.Stdout)));
                return new TurnTranscriptLoad(
                    new TurnTranscriptReading(headline, relative, null, note), null);
            }

            var parsed = TurnTranscript.ParseRead(read.Stdout);
            if (parsed.Status != "read") return NotRead(relative, parsed.Status, parsed.Failure);

            return await transcripts.WithDigestAsync(
                $"wsl|{setup.BridgeCommand}|{relative}",
                digest => Task.FromResult(Loaded(relative, digest, TurnTranscript.ReadText(parsed.Text ?? "", digest))), ct, records);
        }
        catch (Exception e) when (ExpectedFailures.IsExpected(e))
        {
            const string headline = "unmeasured";
            var note = e.Message;
            return new TurnTranscriptLoad(new TurnTranscriptReading(headline, relative, null, note), null);
        }
    }

    /// <summary>Local leg of <see cref="LoadTranscriptAsync"/>: a path under <see cref="ClaudeConfigDirectory.ForCurrentUser"/>.</summary>
    private Task<TurnTranscriptLoad> LoadLocalAsync(string relative, Func<ITurnTranscriptRecords> records,
        CancellationToken ct)
    {
        var (root, inConfig) = ClaudeConfigDirectory.ForCurrentUser().Split(relative);
        return transcripts.WithDigestAsync(
            $"local|{Path.Combine(root, inConfig)}",
            digest =>
            {
                var (status, fileBytes) = TurnTranscript.ReadLocal(root, inConfig, digest);
                return Task.FromResult(status == "read"
                    ? Loaded(relative, digest, fileBytes)
                    : NotRead(relative, status, null));
            }, ct, records);
    }

    /// <summary>
    /// A read <see cref="TurnTranscriptLoad"/>: the digest's snapshot, or the empty-file note when
    /// <paramref name="bytes"/> is zero.
    /// </summary>
    private static TurnTranscriptLoad Loaded(string relative, TurnTranscriptDigest digest, long bytes)
    {
        if (bytes == 0)
        {
            const string headline = "empty";
            var note = ConductorMessages.Text("turn.note.transcript#empty");
            return new TurnTranscriptLoad(
                new TurnTranscriptReading(headline, relative, 0, note),
                null);
        }
        const string measured = "read";
        return new TurnTranscriptLoad(
            new TurnTranscriptReading(measured, relative, bytes, null),
            digest.Snapshot(bytes));
    }

    /// <summary>The missing or unmeasured <see cref="TurnTranscriptLoad"/> for a transcript that could not be read.</summary>
    private static TurnTranscriptLoad NotRead(string relative, string status, string? failure) =>
        new(new TurnTranscriptReading(
            status == "missing" ? "missing" : "unmeasured",
            relative,
            null,
            status == "missing"
                ? ConductorMessages.Text("turn.note.transcript#missing")
                : failure), null);

    /// <summary>Degraded usage measurement: no reliable usage exists for the operation.</summary>
    internal TurnUsageMeasurement UnmeasuredUsage(CodedText note)
    {
        return TurnUsageMeasurement.Of("unmeasured", note, clock.GetUtcNow(), Array.Empty<TurnUsageRow>());
    }

    /// <summary>
    /// Usage measurement for one turn's operation: its main transcript's rows, the rows of each
    /// distinct replaced session, and the seat's subagent transcripts. A replaced session that
    /// cannot be read makes the measurement partial.
    /// </summary>
    internal async Task<TurnUsageMeasurement> MeasureUsageAsync(
        string turnId, string? sessionId, string? cwd, string? lane, string? target,
        TurnTranscriptLoad main, IReadOnlyList<string> replaced, CancellationToken ct)
    {
        if (main.Reading.Status != "read")
        {
            return UnmeasuredUsage(CodedText.Of("turn.usage.note.main.unread",
                ConductorMessages.Text("turn.note.session.usage#main.unread", ("status", main.Reading.Status), ("failure", main.Reading.Failure)),
                ("status", main.Reading.Status.ToString()), ("failure", main.Reading.Failure)));
        }

        // A transcript whose driver produced no usage event is unmeasured, not zero.
        if (main.Digest.Unproduced("usage") is { } unproduced)
        {
            return UnmeasuredUsage(CodedText.Of("turn.usage.note.driver.unproduced", unproduced, ("event", "usage")));
        }

        var rows = main.Digest.Usage.Select(u => TurnUsageRow.From("main", u)).ToList();
        // Each replaced session measures its own transcript; the first failure is kept as a note.
        string? mainFailure = null;
        foreach (var session in replaced
                     .Where(s => !string.IsNullOrWhiteSpace(s) && s != sessionId)
                     .Distinct(StringComparer.Ordinal))
        {
            var (repRows, repFailure) = await MeasureReplacedAsync(turnId, session, cwd, lane, target, ct);
            rows.AddRange(repRows);
            if (mainFailure == null) mainFailure = repFailure;
        }
        rows = MergeRows(rows);
        var mainUsageRows = rows.Where(r => r.Source == "main").ToList();
        if (mainUsageRows.Count == 0 && mainFailure == null)
        {
            return UnmeasuredUsage(CodedText.Of("turn.usage.note.main.empty",
                ConductorMessages.Text("turn.note.session.usage#main.empty")));
        }

        var mainMessages = mainUsageRows.Sum(u => u.MessageCount);
        var mainModels = mainUsageRows.Count;
        var mainPart = ConductorMessages.Text("turn.note.session.usage#part.main",
            ("messages", mainMessages), ("models", mainModels));
        var subdir = await LoadSubagentsAsync(turnId, sessionId, cwd, lane, target, ct);

        if (mainFailure != null)
        {
            if (subdir.Status == "read")
                rows = MergeRows(rows.Concat(driver.SubagentUsage(subdir.Files.Select(f => f.Text), sessionId!)
                    .Select(u => TurnUsageRow.From("subagent", u))));
            return TurnUsageMeasurement.Of("partial",
                CodedText.Of("turn.usage.note.replaced.unread",
                    ConductorMessages.Text("turn.note.session.usage#replaced.unread", ("main", mainPart), ("failure", mainFailure)),
                    ("messages", mainMessages), ("models", mainModels), ("failure", mainFailure)),
                clock.GetUtcNow(), rows);
        }
        switch (subdir.Status)
        {
            case "read":
                break;
            case "missing":
            {
                const string headline = "measured";
                var note = ConductorMessages.Text("turn.note.session.usage#subagents.missing",
                        ("main", mainPart));
                return TurnUsageMeasurement.Of(headline,
                    CodedText.Of("turn.usage.note.subagents.missing", note,
                        ("messages", mainMessages), ("models", mainModels)),
                    clock.GetUtcNow(), rows);
            }
            default:
            {
                const string headline = "partial";
                var note = ConductorMessages.Text("turn.note.session.usage#subagents.unread",
                        ("main", mainPart), ("failure", subdir.Failure));
                return TurnUsageMeasurement.Of(headline,
                    CodedText.Of("turn.usage.note.subagents.unread", note,
                        ("messages", mainMessages), ("models", mainModels), ("failure", subdir.Failure)),
                    clock.GetUtcNow(), rows);
            }
        }

        rows = MergeRows(rows.Concat(driver.SubagentUsage(subdir.Files.Select(f => f.Text), sessionId!)
            .Select(u => TurnUsageRow.From("subagent", u))));
        var subMessages = rows.Where(r => r.Source == "subagent").Sum(r => r.MessageCount);
        const string measuredHeadline = "measured";
        var measuredNote = ConductorMessages.Text("turn.note.session.usage#subagents.read",
                ("main", mainPart), ("files", subdir.Files.Count), ("messages", subMessages));
        return TurnUsageMeasurement.Of(measuredHeadline,
            CodedText.Of("turn.usage.note.subagents.read", measuredNote,
                ("messages", mainMessages), ("models", mainModels),
                ("files", subdir.Files.Count), ("subagentMessages", subMessages)),
            clock.GetUtcNow(), rows);
    }

    /// <summary>
    /// Rows from one replaced session: its transcript's usage plus its subagents. An empty
    /// transcript yields no rows; an unreadable transcript or subagent folder yields a note.
    /// </summary>
    private async Task<(IReadOnlyList<TurnUsageRow> Rows, string? UnmeasuredNote)> MeasureReplacedAsync(
        string turnId,
        string sessionId,
        string? cwd,
        string? lane,
        string? target,
        CancellationToken ct)
    {
        var t = await LoadTranscriptAsync(turnId, sessionId, cwd, lane, target, ct);
        if (t.Reading.Status == "empty")
            return (Array.Empty<TurnUsageRow>(), null);
        if (t.Reading.Status != "read")
        {
            return (Array.Empty<TurnUsageRow>(), ConductorMessages.Text("turn.note.session.usage#replaced.part",
                ("session", sessionId), ("status", t.Reading.Status), ("failure", t.Reading.Failure)));
        }

        var rows = t.Digest.Usage.Select(u => TurnUsageRow.From("main", u)).ToList();
        var subdir = await LoadSubagentsAsync(turnId, sessionId, cwd, lane, target, ct);
        switch (subdir.Status)
        {
            case "read":
                break;
            case "missing":
                return (rows, null);
            default:
                return (rows, ConductorMessages.Text("turn.note.session.usage#replaced.part",
                    ("session", sessionId), ("status", subdir.Status), ("failure", subdir.Failure)));
        }
        rows.AddRange(driver.SubagentUsage(subdir.Files.Select(f => f.Text), sessionId)
            .Select(u => TurnUsageRow.From("subagent", u)));
        return (rows, null);
    }

    /// <summary>Merge rows on source+model.</summary>
    internal static List<TurnUsageRow> MergeRows(IEnumerable<TurnUsageRow> rows)
    {
        var merged = new List<TurnUsageRow>();
        foreach (var row in rows)
        {
            var i = merged.FindIndex(x => x.Source == row.Source && x.Model == row.Model);
            if (i < 0) { merged.Add(row); continue; }
            var a = merged[i];
            merged[i] = a with
            {
                InputTokens = Add(a.InputTokens, row.InputTokens),
                OutputTokens = Add(a.OutputTokens, row.OutputTokens),
                CacheWrite1h = Add(a.CacheWrite1h, row.CacheWrite1h),
                CacheWrite5m = Add(a.CacheWrite5m, row.CacheWrite5m),
                CacheRead = Add(a.CacheRead, row.CacheRead),
                MessageCount = a.MessageCount + row.MessageCount
            };
        }
        return merged;
    }

    /// <summary>Sum usage columns, keeping unmeasured unmeasured rather than treating it as zero.</summary>
    internal static long? Add(long? a, long? b)
    {
        if (a is null) return b;
        if (b is null) return a;
        return a + b;
    }

    /// <summary>Load the transcript's subagents directory via the driver's locator (<see cref="ITurnSessionDriver.SubagentsPath" />).</summary>
    private async Task<TurnTranscriptFiles> LoadSubagentsAsync(
        string turnId,
        string? sessionId,
        string? cwd,
        string? lane,
        string? target,
        CancellationToken ct)
    {
        var subRel = driver.SubagentsPath(cwd!, sessionId!);
        try
        {
            if (string.Equals(target, "windows", StringComparison.OrdinalIgnoreCase))
                return ReadLocalSubagents(subRel);
            var setup = SetupForTurn(turnId, lane, target);
            if (setup.Target == LaunchTarget.Windows) return ReadLocalSubagents(subRel);
            var script = TurnTranscript.SubagentsReadScript(subRel);
            var read = await RunProcessAsync(
                new LaunchCommand(setup.BridgeCommand, WslBridge.BashLc(script)), null, null, ct);
            return read.Success
                ? TurnTranscript.ParseSubagentsRead(read.Stdout)
                : new TurnTranscriptFiles("unmeasured", Array.Empty<TurnTranscriptFile>(),
                    ConductorMessages.Text("turn.note.transcript#subagents.script.failed", ("exitCode", read.ExitCode), ("tail", Tail(read.Stderr, read.Stdout))));
        }
        catch (Exception e) when (ExpectedFailures.IsExpected(e))
        {
            return new TurnTranscriptFiles("unmeasured", Array.Empty<TurnTranscriptFile>(), e.Message);
        }
    }

    /// <summary>Local path for Windows targets: filesystem reads under the current user's config folder.</summary>
    private static TurnTranscriptFiles ReadLocalSubagents(string homeRelative)
    {
        var (root, inConfig) = ClaudeConfigDirectory.ForCurrentUser().Split(homeRelative);
        return TurnTranscript.ReadLocalSubagents(root, inConfig);
    }
}
