/*
 * Moves runner paths for "claude" out of the per-seat ClaudePath column on LaneSeats and out of
 * retired machine-setting keys, into RunnerPaths rows keyed by shell. Each value is first bucketed
 * by its effective shell. Each bucket then either defers to an existing row, writes its single
 * agreed value, or records a conflict. All writes happen in one transaction at the end. If any
 * seat could not be bucketed or any bucket conflicted, that transaction only records a "failed"
 * ledger entry and leaves every source untouched, so the step can run again once the data is
 * corrected. Otherwise it upserts the paths, deletes the retired keys, drops the column and
 * records "migrated".
 */
using System.Data;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Dapper;

namespace PriroTec.Conductor.Persistence;

public static class RunnerPathMigration
{
    public static string ConflictCare => ConductorMessages.Text("host.runner.path.migration.care#conflict");

    public static string UnbucketedCare => ConductorMessages.Text("host.runner.path.migration.care#unbucketed");

    /// <summary>
    /// Two retired keys feed the same "wsl" bucket, so differing values under them become a
    /// conflict just like differing seat values.
    /// </summary>
    private static readonly (string Key, string Shell)[] RetiredKeys =
    [
        ("claude.path.wsl", "wsl"),
        ("claude.path.local", "wsl"),
        ("claude.path.windows", "windows"),
    ];

    public static MigrationStep Run(IDbConnection db)
    {
        var done = SqliteStoreMigrationLedger.Find(db, null, "runner-paths");
        // Only a "migrated" ledger entry short-circuits; a "failed" entry lets the whole migration
        // run again from scratch.
        if (done is { Status: "migrated" })
        {
            return new MigrationStep(
                "runner-paths",
                MigrationStatus.Skipped);
        }
        // Checks whether the column still exists. When it is already gone, no seat rows are read
        // and the DROP COLUMN near the end is skipped.
        var hasPath = Dapper.SqlMapper.Query<string>(
                db,
                "SELECT name FROM pragma_table_info('LaneSeats');")
            .Any(static c => string.Equals(c, "ClaudePath", StringComparison.OrdinalIgnoreCase));

        // Rows with a null or blank ClaudePath are excluded by the query. The ORDER BY keeps
        // problem and value lists in a stable order between runs.
        var seats = hasPath
            ? Dapper.SqlMapper.Query<SeatRow>(
                db,
                "SELECT Project, Lane, Target, ClaudePath FROM LaneSeats "
                + "WHERE ClaudePath IS NOT NULL AND TRIM(ClaudePath) <> '' "
                + "ORDER BY Project, Lane;").ToList()
            : [];

        var defaultText = Machine(db, "runner.target.default");
        var defaultShell = RunnerShells.Parse(defaultText);
        // Every shell gets an empty list up front, so the per-shell loop below still visits shells
        // that received no values.
        var found = RunnerShells.All.ToDictionary(s => s, _ => new List<Found>());
        var problems = new List<CodedPart>();
        var conflicts = new List<CodedPart>();

        foreach (var seat in seats)
        {
            var value = seat.ClaudePath!.Trim();
            // A blank Target falls back to the machine default shell. If the result is still null,
            // the seat cannot be placed in any bucket.
            var effective = string.IsNullOrWhiteSpace(seat.Target) ? defaultShell : RunnerShells.Parse(seat.Target);
            if (effective is null)
            {
                // The readable text substitutes placeholder wording for a missing target or unset
                // default, while the structured arguments keep the raw nulls.
                problems.Add(CodedText.Of("store.migration.runner.paths.problem.unbucketed",
                        ConductorMessages.Text("host.runner.path.migration.unbucketed",
                            ("project", seat.Project), ("lane", seat.Lane), ("value", value),
                            ("target", seat.Target ?? ConductorMessages.Text("host.runner.path.migration.unbucketed#part.target.empty")),
                            ("defaultKey", "runner.target.default"),
                            ("defaultTarget", defaultText ?? ConductorMessages.Text("host.runner.path.migration.unbucketed#part.default.unset"))),
                        ("project", seat.Project), ("lane", seat.Lane), ("value", value),
                        ("target", seat.Target), ("defaultKey", "runner.target.default"),
                        ("defaultTarget", defaultText))
                    .Part("problems", null));
                continue;
            }

            found[effective].Add(new Found(value, CodedText.Of("store.migration.runner.paths.value.seat",
                ConductorMessages.Text("host.runner.path.migration.origin#seat",
                    ("project", seat.Project), ("lane", seat.Lane)),
                ("value", value), ("project", seat.Project), ("lane", seat.Lane))));
        }

        foreach (var (key, shell) in RetiredKeys)
        {
            // Machine returns null for missing or blank settings, so those keys contribute
            // nothing.
            var value = Machine(db, key);
            if (value is not null)
            {
                found[shell].Add(new Found(value, CodedText.Of("store.migration.runner.paths.value.machine",
                    ConductorMessages.Text("host.runner.path.migration.origin#machine",
                        ("key", key)),
                    ("value", value), ("key", key))));
            }
        }

        var written = new List<(string Shell, string Path)>();
        var notes = new List<CodedPart>();
        var writtenValues = new List<CodedPart>();
        var conflictValues = new List<CodedPart>();

        foreach (var (shell, values) in found)
        {
            var existing = Dapper.SqlMapper.QueryFirstOrDefault<string>(
                db,
                "SELECT Path FROM RunnerPaths WHERE Runner=@Runner AND Shell=@Shell;",
                new { Runner = "claude", Shell = shell });
            // Windows paths compare case-insensitively, so "C:\Tools\claude.exe" and
            // "c:\tools\CLAUDE.EXE" count as one value for windows but as two for wsl.
            var comparer = Comparer(shell);

            if (existing is not null)
            {
                // An existing row always wins. Values equal to it are dropped silently. Only
                // differing ones are reported as overridden, and that report later sets Needs on
                // the result.
                var overridden = values.Where(v => !comparer.Equals(v.Value, existing)).ToList();
                if (overridden.Count > 0)
                {
                    notes.Add(CodedText.Of("store.migration.runner.paths.note.overridden",
                            $"({"claude"}, {shell}) yazili satir '{existing}' kazandi; inmeyen: {Describe(overridden)}",
                            ("runner", "claude"), ("shell", shell), ("existing", existing)).Part("notes", shell));
                    writtenValues.AddRange(ValueParts(shell, overridden));
                }
                continue;
            }

            if (values.Count == 0)
            {
                continue;
            }

            // Distinct keeps the first spelling it meets, seat values before machine keys, and
            // that spelling is what gets validated and written.
            var distinct = values
                .Select(v => v.Value).Distinct(comparer).ToList();

            // For example, a seat holding "/usr/bin/claude" and claude.path.wsl holding
            // "/opt/claude" give a count of 2, and nothing is written for wsl.
            if (distinct.Count > 1)
            {
                conflicts.Add(CodedText.Of("store.migration.runner.paths.problem.conflict",
                        ConductorMessages.Text("host.runner.path.migration.problem#conflict", ("shell", shell), ("count", distinct.Count), ("values", Describe(values))),
                        ("shell", shell), ("count", distinct.Count))
                    .Part("problems", shell));
                conflictValues.AddRange(ValueParts(shell, values));
                continue;
            }

            try
            {
                // The path stored is what Validate returns, not the raw value. A
                // ConductorException from it is turned into a rule conflict carrying the
                // exception's code.
                var canonical = RunnerPathRules.Validate("claude", shell, distinct[0]);
                written.Add((shell, canonical));
                notes.Add(CodedText.Of("store.migration.runner.paths.note.written",
                        $"({"claude"}, {shell}) = '{canonical}' <- {string.Join(", ", values.Select(v => v.Origin.Text))}",
                        ("runner", "claude"), ("shell", shell), ("path", canonical)).Part("notes", shell));
                writtenValues.AddRange(ValueParts(shell, values));
            }
            catch (ConductorException ex)
            {
                conflicts.Add(CodedText.Of("store.migration.runner.paths.problem.rule",
                        ConductorMessages.Text("host.runner.path.migration.problem#rule", ("shell", shell), ("value", distinct[0]), ("code", ex.Code), ("values", Describe(values))),
                        ("shell", shell), ("value", distinct[0]), ("code", ex.Code))
                    .Part("problems", shell));
                conflictValues.AddRange(ValueParts(shell, values));
            }
        }

        // The transaction opens only after all reads are done. Both branches below write the
        // ledger inside it and commit it.
        using var tx = db.BeginTransaction();

        // A single problem in any bucket stops the whole migration. Shells that had a clean value
        // are not written either, and retired keys and the column stay in place for a retry.
        if (problems.Count + conflicts.Count > 0)
        {
            var cares = new List<CodedPart>();
            if (problems.Count > 0)
            {
                cares.Add(CodedText.Of("store.migration.runner.paths.care.unbucketed", UnbucketedCare).Part("cares", null));
            }
            if (conflicts.Count > 0)
            {
                cares.Add(CodedText.Of("store.migration.runner.paths.care.conflict", ConflictCare).Part("cares", null));
            }
            var failParts = problems.Concat(conflicts).ToList();
            var failDetail = CodedText.Of("store.migration.runner.paths.stopped",
                ConductorMessages.Text("host.runner.path.migration.stopped", ("problems", string.Join(" | ", failParts.Select(p => p.Text))), ("cares", string.Join(" ", cares.Select(c => c.Text)))));
            SqliteStoreMigrationLedger.Set(db, tx, "runner-paths",
                "failed", failDetail, [.. failParts, .. cares, .. conflictValues]);
            tx.Commit();
            return new MigrationStep(
                "runner-paths",
                MigrationStatus.Failed,
                Detail: failDetail.Text, Count: 0,
                Needs: true)
            { DetailCoded = failDetail, DetailParts = [.. failParts, .. cares, .. conflictValues] };
        }

        foreach (var (shell, path) in written)
        {
            SqliteRunnerPathStore.Upsert(db, tx, "claude", shell, path);
        }
        // All retired keys are deleted, including ones that were absent or whose value lost to an
        // existing row.
        foreach (var (key, _) in RetiredKeys)
        {
            db.Execute("DELETE FROM MachineSettings WHERE Key=@Key;", new { Key = key }, transaction: tx);
        }

        if (hasPath)
        {
            // Once the column is dropped, later runs find no seat values and take the hasPath
            // false path.
            db.Execute("ALTER TABLE LaneSeats DROP COLUMN ClaudePath;", transaction: tx);
        }

        // No notes means nothing was found to move or override, which yields status None instead
        // of Migrated.
        var outcome = CodedText.Of(
            notes.Count == 0 ? "store.migration.runner.paths.none" : "store.migration.runner.paths.migrated",
            notes.Count == 0 ? "tasinacak claude yolu yok"
                : string.Join(" | ", notes.Select(n => n.Text)));

        var writtenParts = notes.Concat(writtenValues).ToList();
        SqliteStoreMigrationLedger.Set(db, tx, "runner-paths",
            "migrated", outcome, writtenParts);
        tx.Commit();

        // Count reports only the paths actually upserted; an overridden bucket adds a note but
        // nothing to the count.
        return new MigrationStep(
            "runner-paths",
            notes.Count > 0 ? MigrationStatus.Migrated : MigrationStatus.None,
            Detail: outcome.Text, Count: written.Count,
            Needs: notes.Any(n => n.Code == "store.migration.runner.paths.note.overridden"))
        { DetailCoded = outcome, DetailParts = writtenParts };
    }

    /// <summary>
    /// Tags each value's origin as a "values" part under its shell, so ledger details can be
    /// grouped by shell.
    /// </summary>
    private static IEnumerable<CodedPart> ValueParts(string shell, IEnumerable<Found> values) =>
        values.Select(v => v.Origin.Part("values", shell));

    private static StringComparer Comparer(string shell) =>
        shell == "windows" ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static string Describe(IEnumerable<Found> values) =>
        string.Join(", ", values.Select(v => $"'{v.Value}' ({v.Origin.Text})"));

    /// <summary>
    /// Trims the stored value and maps a missing or whitespace-only setting to null.
    /// </summary>
    private static string? Machine(IDbConnection db, string key)
    {
        var raw = Dapper.SqlMapper.QueryFirstOrDefault<string>(
            db,
            "SELECT Value FROM MachineSettings WHERE Key=@Key;",
            new { Key = key });
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    /// <summary>
    /// Pairs a trimmed path with a coded description of where it came from, either a seat or a
    /// machine key.
    /// </summary>
    private sealed record Found(string Value, CodedText Origin);

    /// <summary>
    /// Dapper fills these properties from the selected columns by name.
    /// </summary>
    private sealed class SeatRow
    {
        public string Project { get; init; } = "";
        public string Lane { get; init; } = "";
        public string? Target { get; init; }
        public string? ClaudePath { get; init; }
    }
}
