using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

using PriroTec.Conductor.Errors;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// One probe run and the events it has produced so far.
/// <para/>
/// The events live in an append-only list, so every reader sees the full story
/// from the start whatever moment it arrives. A poller keeps its own cursor into
/// that list, which is what makes any number of consumers safe without
/// coordinating with each other.
/// </summary>
public sealed class ProbeJob
{
    private readonly List<ProbeEvent> events = [];
    private readonly object gate = new();
    private readonly TimeSpan poll;

    public ProbeJob(string id, TimeSpan? pollInterval = null)
    {
        Id = id;
        poll = pollInterval ?? TimeSpan.FromMilliseconds(200);
    }

    public string Id { get; }
    public bool IsTerminal { get; private set; }

    public void EmitText(string step, string message, ProbeStepDetail? detail = null)
    {
        lock (gate)
            events.Add(new ProbeEvent(events.Count, step, message,
                DateTimeOffset.UtcNow, detail, null, null, null));
    }

    public void Emit(ProbeStepEvent step)
    {
        var coded = ProbeNotes.Text(step.Note);
        lock (gate)
            events.Add(new ProbeEvent(events.Count, step.Step, step.Message,
                DateTimeOffset.UtcNow, step.Detail,
                coded?.Code, coded?.Params, ProbeNotes.Parts(step.Note)));
    }

    /// <summary>
    /// An event that carries a coded message under the given step name, with
    /// no step detail and no parts.
    /// </summary>
    public void Emit(string step, CodedText message)
    {
        lock (gate)
            events.Add(new ProbeEvent(events.Count, step, message.Text,
                DateTimeOffset.UtcNow, null, message.Code, message.Params, null));
    }

    /// <summary>
    /// The last event of a successful run is <c>done</c>, so the terminal state
    /// is in the same stream instead of beside it.
    /// </summary>
    public void Complete() => Terminal("done", "", null);
    public void Fault(CodedText error) => Terminal("error", error.Text, error);

    private void Terminal(string step, string message, CodedText? coded)
    {
        lock (gate)
        {
            if (IsTerminal) return;
            events.Add(new ProbeEvent(events.Count, step, message,
                DateTimeOffset.UtcNow, null, coded?.Code, coded?.Params, null));
            IsTerminal = true;
        }
    }

    public IReadOnlyList<ProbeEvent> Snapshot()
    {
        lock (gate) return events.ToList();
    }

    /// <summary>
    /// Every event from the beginning, then the ones that arrive while the job
    /// runs, ending once the terminal event has been delivered. A watcher that
    /// joins late still sees the whole story; a watcher that joins early blocks
    /// in the poll delay, which is all a watcher costs while it waits.
    /// </summary>
    public async IAsyncEnumerable<ProbeEvent> WatchAsync(
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var next = 0;
        while (true)
        {
            List<ProbeEvent> batch;
            bool terminal;
            lock (gate)
            {
                batch = [.. events.Skip(next)];
                terminal = IsTerminal;
            }

            foreach (var e in batch)
                yield return e;
            next += batch.Count;

            if (terminal) yield break;
            if (await DelayOrCancel(poll, ct)) yield break;
        }
    }

    /// <summary>Waits one poll interval; true when the wait was cancelled.</summary>
    private static async Task<bool> DelayOrCancel(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            await Task.Delay(delay, ct);
            return false;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
    }
}

/// <summary>
/// Keeps probe jobs by id so a later caller can look up a job that was
/// already created.
/// </summary>
public sealed class ProbeJobRegistry
{
    private readonly ConcurrentDictionary<string, ProbeJob> jobs = new();

    public ProbeJob Create(string id) => jobs[id] = new ProbeJob(id);

    public ProbeJob? Get(string id) => jobs.TryGetValue(id, out var job) ? job : null;
}
