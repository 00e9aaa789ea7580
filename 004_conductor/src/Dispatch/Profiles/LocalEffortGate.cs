/*
 * Decides whether a local model's requested effort level may be used: Read turns a measured-effort
 * reading into either a selectable effort set or a blocked result with a block code and localized
 * reason, and Require builds on Read to reject a model spec whose effort is blocked or not in that
 * set. Read never throws for a missing source or a failed read, except on cancellation.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Probes;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
///     LocalEffortGate — profilin yerel effort taahhüdünün karara bağlandığı nokta: ölçümden okuma ve açılış kapısı.
///     <see cref="LocalEffortOptions.Block" /> değeri <see cref="LocalEffortBlocks" /> kapalı kümesindendir.
/// </summary>
public static class LocalEffortGate
{
    /// <summary>Ölçüm okunamadığında kullanılan durum değeri.</summary>
    public const string Olculemedi = "OLCULEMEDI";

    /// <summary>
    ///     Model için ölçülmüş effort kaydını okur; seçilebilir kümeyi ya da bloklama nedenini döndürür.
    ///     <paramref name="source" /> null ise (kaynak bağlanmamış) sonuç okunamadı olarak bloklanır.
    /// </summary>
    public static LocalEffortOptions Read(string modelId, IMeasuredEffortSource source)
    {
        // An unbound source is reported as a blocked, unread result instead of throwing, so
        // callers always get a LocalEffortOptions.
        if (source == null)
        {
            const string reason = "unread";
            // The block code here is the literal "unread", the same value as
            // LocalEffortBlocks.Unread.
            return Blocked(modelId, Olculemedi, null, null, block: reason,
                reason: ConductorMessages.Text("turn.profile.effort.local#part.unread", ("detail", ConductorMessages.Text("turn.profile.effort.local#part.unbound"))));
        }

        MeasuredEffortReading reading;
        // Cancellation is rethrown; any other exception becomes a blocked result whose reason
        // carries the exception message.
        try { reading = source.Read(modelId); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            const string reason = "unread";
            return Blocked(modelId, Olculemedi, null, null, block: reason,
                reason: ConductorMessages.Text("turn.profile.effort.local#part.unread", ("detail", ex.Message)));
        }

        var eff = reading.Effort;
        // "-" is used only inside the message text when there is no run id; the options still
        // receive the original RunId, possibly null.
        var run = eff.RunId ?? "-";
        // Arm order matters: only the exact pair ("KULLANILABILIR", "GUNCEL") is unblocked. With
        // "BAYAT" the block is Stale, while any other staleness, including null, falls to
        // StaleUnknown. An unknown state, such as "X", is reported with state "OLCULEMEDI" and "X"
        // as the detail.
        return (eff.State, reading.Staleness) switch
        {
            ("KULLANILABILIR", "GUNCEL") => new LocalEffortOptions(modelId, eff.State, reading.Staleness, eff.Classes, eff.Selectable, eff.RunId, Block: null, Reason: null),
            ("KULLANILABILIR", "BAYAT") => Blocked(modelId, eff.State, reading.Staleness, eff.RunId, block: LocalEffortBlocks.Stale,
                reason: ConductorMessages.Text("turn.profile.effort.local#part.stale", ("run", run))),
            ("KULLANILABILIR", _) => Blocked(modelId, eff.State, reading.Staleness, eff.RunId, block: LocalEffortBlocks.StaleUnknown,
                reason: ConductorMessages.Text("turn.profile.effort.local#part.stale.unknown", ("run", run))),
            ("ETKISIZ", _) => Blocked(modelId, eff.State, reading.Staleness, eff.RunId, block: LocalEffortBlocks.Ineffective,
                reason: ConductorMessages.Text("turn.profile.effort.local#part.ineffective", ("run", run))),
            ("OLCULMEDI", _) => Blocked(modelId, eff.State, null, null, block: LocalEffortBlocks.Unmeasured,
                reason: ConductorMessages.Text("turn.profile.effort.local#part.unmeasured")),
            _ => Blocked(modelId, Olculemedi, reading.Staleness, eff.RunId, block: LocalEffortBlocks.Unread,
                reason: ConductorMessages.Text("turn.profile.effort.local#part.unread", ("detail", eff.State))),
        };
    }

    /// <summary>
    ///     Açılış kapısı: istenen effort bloklu bir ölçüme dayanıyorsa ya da seçilebilir kümenin dışındaysa
    ///     <see cref="ConductorException.Rejected" /> ile reddeder. Effort belirtilmemişse hiçbir şey yapmaz.
    /// </summary>
    public static void Require(string label, ModelSpec spec, IMeasuredEffortSource source)
    {
        // Without a requested effort the source is never consulted, so a null or failing source
        // cannot reject the spec.
        if (spec.Effort == null) return; // effort yok — okuma da yok
        var opt = Read(spec.ModelId, source);
        // Blocked results always carry a non-null Reason, so this check catches every blocked
        // reading first.
        if (opt.Reason != null)
            throw ConductorException.Rejected("turn.profile.effort.invalid",
                ConductorMessages.Text("turn.profile.effort.invalid#local.blocked",
                    ("label", label), ("effort", spec.Effort), ("model", spec.ModelId), ("reason", opt.Reason)));
        // The comparison is ordinal, so an effort that differs from a selectable value only in
        // letter case is rejected.
        if (!opt.Selectable.Contains(spec.Effort, StringComparer.Ordinal))
            throw ConductorException.Rejected("turn.profile.effort.invalid",
                ConductorMessages.Text("turn.profile.effort.invalid#local.set",
                    ("label", label), ("effort", spec.Effort), ("model", spec.ModelId),
                    ("efforts", string.Join(" | ", opt.Selectable)), ("run", opt.RunId ?? "-")));
    }

    /// <summary>
    /// Classes and Selectable are emptied, so a blocked result never offers any effort.
    /// </summary>
    private static LocalEffortOptions Blocked(string modelId, string state, string? staleness, string? runId, string block, string reason)
        => new(modelId, state, staleness, Array.Empty<IReadOnlyList<string>>(), Array.Empty<string>(), runId, block, reason);
}
