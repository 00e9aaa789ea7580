/*
 * Store of sandbox job records. It inserts, updates, gets by id, lists open jobs for a key or
 * interrupted started jobs, and prunes against a cutoff, returning a count.
 */
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Sandbox;

public interface ISandboxJobStore
{
    void Insert(SandboxJobRecord record);

    void Update(SandboxJobRecord record);

    SandboxJobRecord? Get(string id);

    IReadOnlyList<SandboxJobRecord> ListOpenByKey(string keyId);

    IReadOnlyList<SandboxJobRecord> ListInterruptedStarted();

    int Prune(DateTimeOffset cutoff);
}
