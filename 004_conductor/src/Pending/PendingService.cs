/*
 * Builds a per-project view of pending queue items by asking a source client for up to PageLimit
 * rows and turning each queue's result into a source state. Each successful read stores the
 * current time in a shared in-process clock, so a later failed read can still report when that
 * kind was last read. If the client call itself throws a recognized source failure, every kind in
 * PendingKinds.All is reported as unread, with the same failure, no items and the coverage
 * "unmeasured".
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PriroTec.Conductor.Pending;

public sealed class PendingService
{
    private readonly IPendingSourceClient _sources;
    private readonly PendingReadClock _clock;
    private readonly TimeProvider _time;

    public const int PageLimit = 200;

    public PendingService(IPendingSourceClient sources, PendingReadClock clock, TimeProvider time)
    {
        _sources = sources;
        _clock = clock;
        _time = time;
    }

    public async Task<PendingView> ReadAsync(string project, CancellationToken cancellationToken = default)
    {
        PendingQueueSource result;
        try
        {
            result = await _sources.ReadAsync(project, PageLimit, cancellationToken);
        }
        catch (Exception exception) when (PendingSourceFailure.IsSourceFailure(exception, cancellationToken))
        {
            var failure = PendingSourceFailure.FromEndpoint(exception);
            return new(
                project,
                [],
                PendingKinds.All.Select(kind => new PendingSourceState(
                    kind,
                    Read: false,
                    Count: 0,
                    Total: null,
                    LastReadAt: _clock.LastOf(project, kind),
                    Failure: failure)).ToArray(),
                "unmeasured",
                _time.GetUtcNow(),
                null);
        }

        // One timestamp, taken after the call returns, is used for every kind read in this pass.
        var at = _time.GetUtcNow();
        var sources = result.Sources.Select(source =>
        {
            // An unread kind keeps its earlier clock entry rather than being stamped, so
            // LastReadAt shows the last good read.
            if (!source.Read)
            {
                return new PendingSourceState(
                    source.Kind,
                    Read: false,
                    source.Count,
                    source.Total,
                    _clock.LastOf(project, source.Kind),
                    source.Failure is { } failure ? PendingSourceFailure.FromServer(failure) : null);
            }

            _clock.Record(project, source.Kind, at);
            return new PendingSourceState(source.Kind, Read: true, source.Count, source.Total, at, Failure: null);
        }).ToArray();

        // Items and the KB summary are dated by the source's ReadAt, not by local time.
        return new(
            project,
            result.Items.Select(row => PendingProjection.From(row, result.ReadAt)).ToArray(),
            sources,
            result.Coverage,
            result.ReadAt,
            result.KbCandidates is { } candidates
                ? PendingProjection.KbCandidateSummary(candidates, result.ReadAt)
                : null);
    }
}

/// <summary>
/// In-process timestamps of when each queue was last read.
/// </summary>
public sealed class PendingReadClock
{
    /// <summary>
    /// Keyed by project and kind. The concurrent dictionary lets parallel reads record entries
    /// without locking.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Project, string Kind), DateTimeOffset> _lastRead = new();

    public void Record(string project, string kind, DateTimeOffset at) =>
        _lastRead[(project, kind)] = at;

    /// <summary>
    /// Returns null when the pair has had no successful read in this process.
    /// </summary>
    public DateTimeOffset? LastOf(string project, string kind) =>
        _lastRead.TryGetValue((project, kind), out var at) ? at : null;
}
