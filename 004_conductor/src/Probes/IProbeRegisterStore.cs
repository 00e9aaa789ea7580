/*
 * Abstracts storage of probe register cells looked up by model key. Default members let a store
 * implement only Upsert, ListAll and ByModel: ByModels removes duplicate keys ordinally before
 * joining per-model results, and Archive throws NotSupportedException.
 */
namespace PriroTec.Conductor.Probes;

public interface IProbeRegisterStore
{
    void Upsert(ProbeRegisterCell cell);

    IReadOnlyList<ProbeRegisterCell> ListAll();

    IReadOnlyList<ProbeRegisterCell> ByModel(string modelKey);

    IReadOnlyList<ProbeRegisterCell> ByModels(IReadOnlyCollection<string> modelKeys)
        => modelKeys.Distinct(StringComparer.Ordinal).SelectMany(ByModel).ToList();

    /// <summary>
    /// By default work runs directly with no isolation; a store that needs atomic batches overrides
    /// this.
    /// </summary>
    public T Atomically<T>(Func<T> work)
        => work();

    public bool Archive(string modelKey, string axis, string topology, string reasoning, string reason)
        => throw new NotSupportedException("arsivleme bu store'da desteklenmiyor");
}

public sealed class ProbeRegisterWriteRefusedException(
   ProbeRegisterCell cell,
   Exception inner)
   : InvalidOperationException(
      $"sicil yazimi reddedildi: {cell.ModelKey} {cell.Axis}/{cell.Topology}/{cell.Reasoning}",
      inner)
{
    public ProbeRegisterCell Cell { get; } = cell;
}
