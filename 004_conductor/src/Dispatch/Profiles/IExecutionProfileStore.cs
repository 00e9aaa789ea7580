/*
 * Contract for reading a profile snapshot and running work against a snapshot atomically. It also
 * upserts or deletes profiles, rules and per-phase overrides, and sets the default profile.
 */
namespace PriroTec.Conductor.Dispatch.Profiles;

public interface IExecutionProfileStore
{
    ExecutionProfileSnapshot Snapshot();
    T Atomically<T>(Func<ExecutionProfileSnapshot, T> work);
    void UpsertProfile(ExecutionProfile profile);
    bool DeleteProfile(string name);
    ExecutionProfileRule SaveRule(ExecutionProfileRule rule);
    bool DeleteRule(int id);
    void UpsertOverride(PhaseProfileOverride entry);
    bool DeleteOverride(string project, int taskNumber, int phaseNumber);
    void SetDefault(string profile);
}
