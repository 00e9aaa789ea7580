/*
 * Contract for recording model keys and reading them back as a catalog snapshot.
 */
using PriroTec.Conductor.Dispatch.Process;

namespace PriroTec.Conductor.Dispatch.Local;

public interface ILmStudioCatalogSnapshotStore
{
    LmStudioCatalogSnapshot Read();
    void Record(IEnumerable<string> modelKeys);
}
