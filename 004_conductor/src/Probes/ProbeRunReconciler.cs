/*
 * Marks each stored probe run that is not yet terminal as Abandoned at the given time, adding a
 * status-based coded error when the run has none, and returns the updated records.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Probes;

public static class ProbeRunReconciler
{
    /// <summary>
    /// Sunucu yeniden başladığında terminal olmayan her kayıt Abandoned olur; arka plan tarama
    /// süreci zaten ölü olduğundan çalışmıyormuş gibi davranılamaz.
    /// </summary>
    public static IReadOnlyList<ProbeRunRecord> ResolveOrphans(
        IProbeRunStore store,
        DateTimeOffset now)
    {
        List<ProbeRunRecord> resolved = [];
        foreach (var run in store.ListNonTerminal())
        {
            // A non-blank existing error is kept; the explanation is chosen from the run's status
            // before it is overwritten below.
            var withError = string.IsNullOrWhiteSpace(run.Error)
                ? run.WithError(Explain(run.Status))
                : run;
            // UpdatedAt and CompletedAt both receive the same now value.
            var next = withError with
            {
                Status = ProbeRunStatus.Abandoned,
                UpdatedAt = now,
                CompletedAt = now,
            };
            // Each record is written back as it is processed, and the returned list follows the
            // order ListNonTerminal yields.
            store.Update(next);
            resolved.Add(next);
        }

        return resolved;
    }

    /// <summary>
    /// Queued and Running get their own codes, and any other status falls back to the "other" code.
    /// </summary>
    private static CodedText Explain(ProbeRunStatus status) => status switch
    {
        ProbeRunStatus.Queued => CodedText.Of(
            "probe.run.abandoned.queued",
            ConductorMessages.Text("probe.run.abandoned#queued")),
        ProbeRunStatus.Running => CodedText.Of(
            "probe.run.abandoned.running",
            ConductorMessages.Text("probe.run.abandoned#running")),
        _ => CodedText.Of(
            "probe.run.abandoned.other",
            ConductorMessages.Text("probe.run.abandoned#other")),
    };
}
