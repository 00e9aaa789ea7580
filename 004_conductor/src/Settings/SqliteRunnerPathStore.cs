/*
 * Keeps one path per runner and shell pair in the RunnerPaths table, and reads the "runner-paths"
 * entry of the store migration ledger. Runner and shell values are used exactly as given, with no
 * trimming. Set runs its upsert inside a transaction from the base class. Upsert takes an open
 * connection and an optional transaction, so it can also run inside a transaction that someone
 * else owns. The migration methods act only when the ledger entry has the status "failed".
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;

using Dapper;

namespace PriroTec.Conductor.Settings;

/// <summary>Settings master DB'sindeki <c>RunnerPaths</c> tablosu.</summary>
public sealed class SqliteRunnerPathStore : SqliteRepositoryBase, IRunnerPathStore
{
    public SqliteRunnerPathStore(IDbConnectionFactory factory) : base(factory)
    {
    }

    public string? Get(string runner, string shell)
    {
        using var db = Open();
        // Returns null when the runner and shell pair has no row.
        return db.QueryFirstOrDefault<string?>(
            "SELECT Path FROM RunnerPaths WHERE Runner=@Runner AND Shell=@Shell;", new { Runner = runner, Shell = shell });
    }

    public IReadOnlyList<RunnerPath> List()
    {
        using var db = Open();
        // Rows are sorted by runner, then by shell, and UpdatedAt is parsed with the invariant
        // culture.
        return db.Query<Row>("SELECT Runner, Shell, Path, UpdatedAt FROM RunnerPaths ORDER BY Runner, Shell;")
            .Select(r => new RunnerPath(r.Runner, r.Shell, r.Path, System.DateTimeOffset.Parse(r.UpdatedAt, System.Globalization.CultureInfo.InvariantCulture)))
            .ToList();
    }

    public void Set(string runner, string shell, string path)
    {
        InTransaction((db, tx) => Upsert(db, tx, runner, shell, path));
    }

    internal static void Upsert(IDbConnection db, IDbTransaction? tx, string runner, string shell, string path)
    {
        // Passing tx makes the write join that transaction; with a null tx it runs on the
        // connection alone.
        db.Execute(
            "INSERT INTO RunnerPaths (Runner, Shell, Path, UpdatedAt) VALUES (@Runner, @Shell, @Path, @At)\n"
            + "ON CONFLICT(Runner, Shell) DO UPDATE SET Path=excluded.Path, UpdatedAt=excluded.UpdatedAt;",
            new { Runner = runner, Shell = shell, Path = path, At = SettingsClock.Now() },
            tx);
    }

    public bool Delete(string runner, string shell)
    {
        using var db = Open();
        // True only when a row for this exact pair was removed.
        return db.Execute(
            "DELETE FROM RunnerPaths WHERE Runner=@Runner AND Shell=@Shell;", new { Runner = runner, Shell = shell }) > 0;
    }

    private sealed class Row
    {
        public string Runner { get; init; } = "";
        public string Shell { get; init; } = "";
        public string Path { get; init; } = "";
        public string UpdatedAt { get; init; } = "";
    }

    // Basarisiz kalmis goc varsa onun ayrintisi, yoksa null.
    public string? MigrationBlock()
    {
        var fail = MigrationFailure();
        // A failure that has no Detail still blocks, using the fallback message text.
        return fail is null ? null : fail.Detail ?? ConductorMessages.Text("settings.runner.path.migration.failed#fallback");
    }

    public StoreMigrationState? MigrationFailure()
    {
        using var db = Open();
        var state = SqliteStoreMigrationLedger.Find(db, null, "runner-paths");
        // A missing entry or any status other than "failed" gives null.
        return state is { Status: "failed" } ? state : null;
    }

    // Yalniz basarisiz kaydedilmis bir goc varsa onu yeniden calistirir.
    public MigrationStep? RetryFailedMigration()
    {
        using var db = Open();
        var state = SqliteStoreMigrationLedger.Find(db, null, "runner-paths");
        // Nothing runs unless the ledger records a failure, so a finished or never-started
        // migration is not started here.
        if (state is not { Status: "failed" })
        {
            return null;
        }

        // Reruns the migration on this same connection and returns the step it reports.
        return RunnerPathMigration.Run(db);
    }
}
