/*
 * Gathers everything needed to project one phase's flow: the task timeline from the remote task
 * server, plus the phase's turns, builds and accepts from local stores. It then hands these, with
 * the current time, to WorkPhaseFlowProjection. Each read is wrapped in a WorkRead that holds
 * either a value or a source failure, so one failing source leaves the other branches intact.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Pending;

namespace PriroTec.Conductor.Work;

/// <summary>
/// Faz akışını kaynaklardan okur: görev zaman çizgisi (Harbor uzaktan),
/// bu fazın dispatch'leri, build'leri ve kabulleri (yerel). Bir okuma düşerse ilgili dal
/// kaynak hatasını taşır.
/// </summary>
public sealed class WorkPhaseFlowReader
{
    private readonly ITaskServerClient TaskServer;
    private readonly ITurnLedger Ledger;
    private readonly BuildService Builds;
    private readonly TimeProvider Clock;

    public WorkPhaseFlowReader(
        ITaskServerClient taskServer,
        ITurnLedger ledger,
        BuildService builds,
        TimeProvider clock)
    {
        TaskServer = taskServer;
        Ledger = ledger;
        Builds = builds;
        Clock = clock;
    }

    /// <summary>
    /// Bir fazın akışını okur. Görev ve faz tamsayı; çözümleme tek kez yapılır ve bütün
    /// dalların anahtarı olur.
    /// </summary>
    public async Task<WorkPhaseFlow> ReadAsync(int? task, int? phase, CancellationToken ct = default)
    {
        // Null, zero and negative numbers are refused before any source is touched.
        if (task is null || task.Value <= 0)
        {
            throw ConductorException.Rejected(
                "work.flow.task.invalid", "task global task numarasi olmali (1 veya buyuk).");
        }

        if (phase is null || phase.Value <= 0)
        {
            throw ConductorException.Rejected(
                "work.flow.phase.invalid", "phase faz numarasi olmali (1 veya buyuk).");
        }

        var taskNumber = task.Value;
        var phaseNumber = phase.Value;

        // Uzak dal yerel dallardan önce başlar; Harbor beklenirken yerel okumalar çalışır.
        var remote = TryRemoteAsync(() => TaskServer.GetTaskTimelineAsync(taskNumber, ct), ct);
        // Each phase turn is paired with the close records listed for its dispatch id.
        var turnsRead = TryLocal<IReadOnlyList<WorkFlowTurnRead>>(() => Ledger.ListPhaseTurns(taskNumber, phaseNumber)
            .Select(entry => new WorkFlowTurnRead(entry, Ledger.ListTurnCloses(entry.DispatchId)))
            .ToList(), ct);
        var buildsRead = TryLocal(() => Builds.FindByAddress(taskNumber, phaseNumber, null), ct);
        var acceptsRead = TryLocal(() => Builds.ListAccepts(taskNumber, phaseNumber), ct);

        // The clock is read after the remote await, so the timestamp comes after every source has
        // answered.
        return WorkPhaseFlowProjection.Build(new WorkPhaseFlowInputs(
            taskNumber,
            phaseNumber,
            turnsRead,
            buildsRead,
            acceptsRead,
            await remote,
            Clock.GetUtcNow()));
    }

    private static async Task<WorkRead<T>> TryRemoteAsync<T>(
        Func<Task<T>> read,
        CancellationToken ct) where T : class
    {
        try
        {
            // Only exceptions that PendingSourceFailure.IsSourceFailure accepts for this token
            // become a failed branch; any other exception propagates through the await in
            // ReadAsync.
            return new WorkRead<T>(await read(), null);
        }
        catch (Exception primary) when (PendingSourceFailure.IsSourceFailure(primary, ct))
        {
            return new WorkRead<T>(null, PendingSourceFailure.From(primary));
        }
    }

    private static WorkRead<T> TryLocal<T>(Func<T> read, CancellationToken ct) where T : class
    {
        try
        {
            // Local reads use ExpectedFailures.IsExpected as the filter instead, and unexpected
            // exceptions propagate straight out of ReadAsync.
            return new WorkRead<T>(read(), null);
        }
        catch (Exception primary) when (ExpectedFailures.IsExpected(primary, ct))
        {
            return new WorkRead<T>(null, PendingSourceFailure.From(primary));
        }
    }
}
