/*
 * Waits on turn state from an injected source and turns each outcome into an exit code: something
 * changed, timeout, handed over, nothing to watch, or an instrument error. RunAsync takes one
 * snapshot and checks it for returns that are already signalled. It then sleeps in steps capped by
 * the time left and compares each new read with the read just before it, using
 * ReturnWaitPredicate. RunUntilClosedAsync instead re-reads the closure of each listed turn until
 * all of them are released. Per-turn results go to stdout, one space-separated line each, and
 * diagnostics go to stderr.
 */
using System.Globalization;

namespace PriroTec.Conductor.Cli;

/// <summary>
/// <c>turns wait</c>'in ana akisi: bir kez oku, degisim varsa cik; yoksa deger dondurene dek bekle. Hem baslangic okumasi hem sonrakiler
/// ayni hizmet operasyonundan geldigi icin okuma sekli tek olur; bekleme disaridan verilen <c>delay</c> ile surulur.
/// </summary>
internal sealed class TurnsWaitCommand
{
    private readonly ITurnsSource _source;
    private readonly TimeProvider _time;
    /// <summary>
    /// Every pause in both loops goes through this function with the computed step and the token,
    /// so the pause length depends only on what the caller passed in.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TextWriter _stdout;
    private readonly TextWriter _stderr;

    public TurnsWaitCommand(
        ITurnsSource source,
        TimeProvider time,
        Func<TimeSpan, CancellationToken, Task> delay,
        TextWriter stdout,
        TextWriter stderr)
    {
        _source = source;
        _time = time;
        _delay = delay;
        _stdout = stdout;
        _stderr = stderr;
    }

    public async Task<int> RunAsync(TurnsWaitOptions options, CancellationToken ct)
    {
        // The deadline is fixed before the first read, so the time spent reading counts against
        // the timeout too.
        var deadline = _time.GetUtcNow() + options.Timeout;

        try
        {
            // Only InstrumentException is caught below, so cancellation through ct and any other
            // failure propagate to the caller.
            var previous = await _source.ReadAsync(options.Coordinator, ct);

            // Ilk okumanin kendisi deger dondurmus olabilir.
            var signaled = ReturnWaitPredicate.Signaled(previous);
            if (signaled is { Count: > 0 })
            {
                return await WokeAsync(signaled);
            }

            // When the first snapshot has no open turns, the command returns at once without
            // waiting, however much of the timeout is left.
            if (!ReturnWaitPredicate.HasOpenTurns(previous))
            {
                return NoOpenTurns(options, previous);
            }

            while (true)
            {
                var remaining = deadline - _time.GetUtcNow();
                // This check comes before the sleep. With a zero or negative timeout the command
                // reports a timeout right after the first read and never polls.
                if (remaining <= TimeSpan.Zero)
                {
                    return TimedOut(options, previous);
                }

                // The last step shrinks to whatever is left. For example, with a 5s interval and
                // 2s remaining it sleeps 2s, reads once more, and the next pass times out.
                var step = remaining < options.Interval ? remaining : options.Interval;
                await _delay(step, ct);

                var current = await _source.ReadAsync(options.Coordinator, ct);

                // A change is judged only against the immediately preceding read, not against the
                // first snapshot.
                var changes = ReturnWaitPredicate.Changes(previous, current);
                if (changes is { Count: > 0 })
                {
                    return await WokeAsync(changes);
                }

                // Hic acik turun olmadigi bir sorgu kendi basina hedef yoktur; bunu bekleme suresi tuketildikten
                // sonra degil, hemen soyle.
                if (!ReturnWaitPredicate.HasOpenTurns(current))
                {
                    return NoOpenTurns(options, current);
                }

                // The current read becomes the baseline, so TimedOut reports the latest snapshot
                // rather than the first one.
                previous = current;
            }
        }
        catch (InstrumentException e)
        {
            // The exit code comes from the exception itself, not from CliExitCodes.
            await _stderr.WriteLineAsync($"enstruman: {e.Message} -- donus teslim hali okunmadi");
            return e.ExitCode;
        }
    }

    /// <summary>Verilen turlari yoklar; hepsi <c>released</c> olunca kapanir.</summary>
    public async Task<int> RunUntilClosedAsync(TurnsUntilClosedOptions options, CancellationToken ct)
    {
        var deadline = _time.GetUtcNow() + options.Timeout;

        try
        {
            while (true)
            {
                // Every listed turn is read again on each round, including turns already released.
                // Success needs all of them released within the same round. An empty Turns list
                // makes All true, so the command returns Changed with no output.
                var closures = new List<TurnClosure>(options.Turns.Count);
                foreach (var id in options.Turns)
                {
                    closures.Add(await _source.ReadClosureAsync(id, ct));
                }

                if (closures.All(c => c.Released))
                {
                    foreach (var closure in closures)
                    {
                        await _stdout.WriteLineAsync(ClosedLine(closure));
                    }
                    return CliExitCodes.Changed;
                }

                var remaining = deadline - _time.GetUtcNow();
                if (remaining <= TimeSpan.Zero)
                {
                    // The stuck list is built from the last round's reads, in the order the turns
                    // were given.
                    var stuck = string.Join(", ", closures.Where(c => !c.Released).Select(c => c.Id));
                    await _stderr.WriteLineAsync($"zaman asimi: {CliDuration.Format(options.Timeout)} icinde engelleyen tur kapanmadi (acik: {stuck})");
                    return CliExitCodes.Timeout;
                }

                // The wait is capped by the time remaining, just as in RunAsync, so the last poll
                // lands at or near the deadline.
                await _delay(remaining < options.Interval ? remaining : options.Interval, ct);
            }
        }
        catch (InstrumentException e)
        {
            await _stderr.WriteLineAsync($"enstruman: {e.Message} -- engelleyen turun kapanis hali okunmadi");
            return e.ExitCode;
        }
    }

    /// <summary>Kapanma satiri; surec bilgisi yok, yalnizca tur bilgisi.</summary>
    internal static string ClosedLine(TurnClosure closure) =>
        $"closed={closure.Id} status={closure.Status} at={closure.ClosedAt?.ToString("O", CultureInfo.InvariantCulture) ?? "-"}";

    /// <summary>
    /// This is the common success path for signalled and changed turns: one Line per turn, then
    /// exit code Changed.
    /// </summary>
    private async Task<int> WokeAsync(IReadOnlyList<TurnObservation> turns)
    {
        foreach (var turn in turns)
        {
            await _stdout.WriteLineAsync(Line(turn));
        }

        return CliExitCodes.Changed;
    }

    /// <summary>Tek bir teslim hali satiri; alanlar bosluk ile ayrilir, satir basina bir tur.</summary>
    internal static string Line(TurnObservation turn) =>
        string.Join(' ',
            $"turn={turn.Id}",
            $"task={turn.TaskRef ?? turn.TaskNumber?.ToString(CultureInfo.InvariantCulture) ?? "-"}",
            $"phase={turn.PhaseNumber?.ToString(CultureInfo.InvariantCulture) ?? "-"}",
            $"issue={Issue(turn)}",
            $"status={turn.ReturnStatus ?? "-"}",
            $"line={turn.ReturnLine?.ToString(CultureInfo.InvariantCulture) ?? "-"}",
            $"build={Build(turn.LaneBuild)}",
            $"signal={Signals(turn.Signals)}",
            $"detail={turn.ReturnDetail ?? "-"}");

    /// <summary>
    /// A reference without an ordinal prints as "ref/-", and no reference at all prints as "-".
    /// </summary>
    private static string Issue(TurnObservation turn) =>
        turn.IssueRef is null
            ? "-"
            : $"{turn.IssueRef}/{turn.IssueWorkOrdinal?.ToString(CultureInfo.InvariantCulture) ?? "-"}";

    /// <summary>
    /// Outcome takes priority over Status. For example, JobId null, Outcome null, Status "running"
    /// and Read "ok" give "-/running/ok".
    /// </summary>
    private static string Build(LaneBuildObservation? build) =>
        build is null
            ? "-"
            : $"{build.JobId ?? "-"}/{build.Outcome ?? build.Status ?? "-"}/{build.Read ?? "-"}";

    /// <summary>
    /// Each signal prints as kind/id, and the signals are joined with commas. A null or empty list
    /// prints as "-".
    /// </summary>
    private static string Signals(IReadOnlyList<ReturnSignalObservation>? signals) =>
        signals is { Count: > 0 }
            ? string.Join(',', signals.Select(s => $"{s.Kind}/{s.Id.ToString(CultureInfo.InvariantCulture)}"))
            : "-";

    private int NoOpenTurns(TurnsWaitOptions options, TurnsSnapshot snapshot)
    {
        // Handed-over turns are checked before the generic nothing-to-watch message. HandedOver is
        // dereferenced with "!" only on this branch.
        if (ReturnWaitPredicate.HasHandedOverTurns(snapshot))
        {
            return HandedOver(options, snapshot.HandedOver!);
        }

        return NothingToWatch(options, snapshot);
    }

    private int HandedOver(TurnsWaitOptions options, IReadOnlyList<HandedOverObservation> turns)
    {
        _stderr.WriteLine(
            $"devredildi: '{options.Coordinator}' icin kendi acik turu yok, devredilen {turns.Count} acik tur var: "
            + string.Join(" | ", turns.Select(HandedOverPart)));
        return CliExitCodes.HandedOver;
    }

    /// <summary>Devredilmis turun tek satirlik ozeti.</summary>
    internal static string HandedOverPart(HandedOverObservation turn) =>
        string.Join(' ',
            $"turn={turn.DispatchId}",
            $"owner={turn.CoordinatorAddress}",
            $"at={turn.HandedOverAt.ToString("O", CultureInfo.InvariantCulture)}",
            $"record={turn.Record ?? "-"}",
            $"reason={OneLine(turn.Reason)}");

    /// <summary>Devir nedeni birden cok satir olabilir; ciktiyi bozmasin diye tek satira iner.</summary>
    private static string OneLine(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? "-"
            : string.Join(' ', text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// The message tells an empty query result apart from a result where every turn returned is
    /// cooled.
    /// </summary>
    private int NothingToWatch(TurnsWaitOptions options, TurnsSnapshot snapshot)
    {
        var why = snapshot.Turns.Count == 0
            ? $"sorgu bos dondu: '{options.Coordinator}' icin acik tur yok ya da ad kimlige cozulmedi"
            : $"acik tur yok: '{options.Coordinator}' icin donen {snapshot.Turns.Count} turun hepsi sogumus";

        // `coordinatorResolution` varsa adin nasil cozuldugu bilgisini de tasir.
        var resolution = snapshot.CoordinatorResolution is { Length: > 0 }
            ? $"; coordinatorResolution: {snapshot.CoordinatorResolution}"
            : "";

        _stderr.WriteLine(why + resolution);
        return CliExitCodes.NothingToWatch;
    }

    private int TimedOut(TurnsWaitOptions options, TurnsSnapshot snapshot)
    {
        // Only a Standing that is exactly "cooled" counts as closed, using an ordinal,
        // case-sensitive comparison. Any other value, including null, counts as open.
        var open = snapshot.Turns.Count(t => !string.Equals(t.Standing, "cooled", StringComparison.Ordinal));
        // Warnings from the last snapshot are added so that unreadable targets show up in the
        // timeout message.
        var warnings = snapshot.Warnings.Count > 0
            ? $"; okunamayan hedef: {string.Join(" | ", snapshot.Warnings)}"
            : "";

        _stderr.WriteLine($"zaman asimi: {CliDuration.Format(options.Timeout)} icinde donus teslim hali degismedi ({open} acik tur){warnings}");
        return CliExitCodes.Timeout;
    }
}
