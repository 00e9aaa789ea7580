/*
 * Runs build work with at most MaxConcurrent jobs at once and at most one job per tree, queuing
 * the rest in arrival order. Enqueue, completion and withdrawal all change shared state under
 * gate. SelectStarting picks what can start, and Start hands it to the background runner after the
 * lock is released. When a job finishes, RunAsync frees its slot and tree and pumps the queue,
 * which is how waiting jobs get started.
 */
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Hosting;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record BuildQueueAdmission(int? Position, int Ahead, int Running, int Capacity, string? WaitReason)
{
    public const string SlotFull = "slot-full";
    public const string AcceptSlotFull = "accept-slot-full";
    public const string TreeBusy = "tree-busy";
}

public sealed class BuildQueue
{
    private readonly object gate = new();
    private readonly LinkedList<Entry> waiting = new();
    /// <summary>
    /// Trees with a running job, compared case-insensitively; a waiting entry on a tree listed here
    /// is skipped.
    /// </summary>
    private readonly HashSet<string> busyTrees = new(StringComparer.OrdinalIgnoreCase);
    private readonly BackgroundRuns runs = new(CancellationToken.None);
    private int running;
    private int acceptRunning;

    public BuildQueue(int maxConcurrent) => MaxConcurrent = Math.Max(1, maxConcurrent);

    public int MaxConcurrent { get; }
    /// <summary>
    /// Accept jobs leave one slot for others: MaxConcurrent 4 allows 3 accept jobs, while
    /// MaxConcurrent 1 or 2 allows 1.
    /// </summary>
    public int AcceptCapacity => Math.Max(1, MaxConcurrent - 1);

    public BuildQueueAdmission Enqueue(string jobId, string treeKey, Func<Task> work, bool accept = false)
    {
        List<Entry> starting;
        BuildQueueAdmission admission;
        lock (gate)
        {
            Entry entry = new(jobId, RepoPaths.Full(treeKey), work, accept);
            int ahead = waiting.Count;
            int before = running;
            waiting.AddLast(entry);
            starting = SelectStarting();
            if (starting.Any(e => ReferenceEquals(e, entry)))
            {
                // Started immediately, so there is no position, and Ahead counts the entries still
                // waiting because they were blocked.
                admission = new(null, ahead, before, MaxConcurrent, null);
            }
            else
            {
                int position = PositionLocked(jobId)!.Value;
                // The wait reason checks the global limit first, then the accept limit, and falls
                // back to a busy tree.
                admission = new(position, position - 1, before, MaxConcurrent,
                    running >= MaxConcurrent ? BuildQueueAdmission.SlotFull : accept && acceptRunning >= AcceptCapacity ? BuildQueueAdmission.AcceptSlotFull : BuildQueueAdmission.TreeBusy);
            }
        }
        Start(starting);
        return admission;
    }

    public int? PositionOf(string jobId)
    {
        lock (gate) return PositionLocked(jobId);
    }

    private int? PositionLocked(string jobId)
    {
        int position = 1;
        foreach (Entry entry in waiting)
        {
            if (entry.JobId == jobId) return position;
            position++;
        }

        return null;
    }

    public bool TryWithdraw(string jobId)
    {
        lock (gate)
        {
            for (LinkedListNode<Entry>? node = waiting.First; node is not null; node = node.Next)
            {
                // Only waiting entries can be withdrawn; a job that has already started returns
                // false.
                if (node.Value.JobId != jobId) continue;
                waiting.Remove(node);
                return true;
            }

            return false;
        }
    }

    public int Running { get { lock (gate) return running; } }

    private void Pump()
    {
        List<Entry> starting;
        lock (gate) starting = SelectStarting();
        Start(starting);
    }

    private List<Entry> SelectStarting()
    {
        List<Entry> starting = new();
        // Blocked entries are skipped rather than ending the scan, so a later job on a free tree
        // can overtake them; the scan stops once every slot is taken.
        for (LinkedListNode<Entry>? node = waiting.First; node is not null && running < MaxConcurrent;)
        {
            LinkedListNode<Entry>? next = node.Next;
            if (!busyTrees.Contains(node.Value.TreeKey) && (!node.Value.Accept || acceptRunning < AcceptCapacity))
            {
                waiting.Remove(node);
                busyTrees.Add(node.Value.TreeKey);
                running++;
                if (node.Value.Accept) acceptRunning++;
                starting.Add(node.Value);
            }
            node = next;
        }

        return starting;
    }

    public Task DrainAsync(CancellationToken cancellationToken) => runs.DrainAsync(cancellationToken);

    private void Start(List<Entry> starting)
    {
        foreach (Entry entry in starting)
        {
            runs.Run(_ => RunAsync(entry));
        }
    }

    private async Task RunAsync(Entry entry)
    {
        try
        {
            // Failures other than cancellation are discarded; cancellation still propagates, but
            // finally frees the slot in either case.
            await entry.Work();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }
        finally
        {
            lock (gate)
            {
                running--;
                if (entry.Accept) acceptRunning--;
                busyTrees.Remove(entry.TreeKey);
            }

            // Pumping after the release lets jobs waiting on this tree, or held back by the
            // limits, start.
            Pump();
        }
    }

    private sealed record Entry(string JobId, string TreeKey, Func<Task> Work, bool Accept);
}
