/*
 * Declares a store of executable paths keyed by runner and shell, and exposes its migration state:
 * a blocking message, the recorded failure and a retry of the failed step.
 */
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Settings;

/// <summary>Runner+shell basina calistirici yolu deposu ve goc durumu.</summary>
public interface IRunnerPathStore
{
    string? Get(string runner, string shell);

    IReadOnlyList<RunnerPath> List();

    void Set(string runner, string shell, string path);

    bool Delete(string runner, string shell);

    string? MigrationBlock();

    StoreMigrationState? MigrationFailure();

    MigrationStep? RetryFailedMigration();
}
