/*
 * Moves legacy settings into SQLite store tables: two JSON files through Migrate, and operator
 * data (app paths, lanes.json, lane keys, lane history, a retired runner target, runner paths)
 * through MigrateOperatorSettingsAsync. Each step opens its own connection, writes its rows and a
 * ledger entry keyed by step name inside one transaction via Write, and returns a MigrationStep;
 * the steps are gathered into a MigrationReport. Ledger status "migrated" is what later runs
 * check: a step either skips, or reports a file that shows up again as Obsolete instead of
 * importing it twice. A seeded JSON file is renamed to a backup only after its transaction
 * commits. The registry is read at most once per operator run and shared by the steps that need
 * it, and lane-seat-history depends on the ledger entries of lane-seats and lane-trees.
 */
using System.Data;
using Dapper;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Persistence;

/// <summary>
///   Makine ayarı olan JSON dosyalarını SQLite'a bir kez taşır. İdempotent: her
///   çağrıda çalışır ama kayıtlı aktarımı atlar; dosya taşımadan sonra yeniden belirirse
///   sessizce yeniden yazılmaz — tekrar belirmiş sayılır, oyalanmadan bildirilir.
/// </summary>
public sealed class JsonToSqliteMigrator
{
    /// <summary>
    /// Every step calls Create on this factory for a fresh connection and disposes it when the step
    /// ends, so no connection or transaction is shared between steps.
    /// </summary>
    IDbConnectionFactory factory;

    /// <summary>
    /// A lane worktree's leaf folder must be this prefix plus at least one character; the remainder
    /// is the lane name, e.g. "prepare-blue" gives lane "blue".
    /// </summary>
    const string LaneTreePrefix = "prepare-";

    public JsonToSqliteMigrator(IDbConnectionFactory factory) => this.factory = factory;

    /// <summary>
    ///   Eski iki dosyayı taşır: uygulama yolları ve model ayarları.
    /// </summary>
    public MigrationReport Migrate(string appPathsJsonPath, string modelConfigJsonPath)
    {
        // The app-paths reappearance check runs first: when it returns null, the file is seeded by
        // MigrateFile. app-paths has no ledger entry of its own here, so repeat runs rely on the
        // file having been renamed away, or on the project-checkouts entry.
        var steps = new List<MigrationStep>
        {
            AppPathsReappeared(appPathsJsonPath)
            ?? MigrateFile("app-paths", appPathsJsonPath, SeedAppPaths),
            this.MigrateModelConfig(modelConfigJsonPath),
        };
        // Steps keep the order they were listed in, one per migration.
        return new MigrationReport(steps);
    }

    /// <summary>
    ///   model-config.json'u ModelConfig tablosuna taşır. Defter taşımayı tamamlanmış
    ///   gösteriyorsa dosya tohumlanmaz; <see cref="ModelConfigReappeared"/> ile bildirilir.
    /// </summary>
    MigrationStep MigrateModelConfig(string jsonPath)
    {
        // The ledger lookup below runs with a null transaction, so it reads committed state before
        // any write in this step.
        using var db = factory.Create();
        var present = !string.IsNullOrWhiteSpace(jsonPath) && File.Exists(jsonPath);
        var ledger = SqliteStoreMigrationLedger.Find(db, null, "model-config");

        // Once migrated, a file that is still present is reported and left untouched rather than
        // seeded again. With no file, the step is a quiet skip.
        if (ledger is { Status: "migrated" })
            return present ? ModelConfigReappeared(jsonPath)
                           : new("model-config", MigrationStatus.Skipped);

        // A missing file is still recorded as migrated, so a file that appears later counts as
        // reappeared and is not imported.
        if (!present)
        {
            Write(db, tx => SqliteStoreMigrationLedger.Set(
                db, tx, "model-config", "migrated",
                CodedText.Of("store.migration.model.config.absent",
                    "model-config.json yok; tasinacak kayit yok")));
            return new("model-config", MigrationStatus.Skipped);
        }

        // Rows already in ModelConfig without a ledger entry mean the data arrived by other means.
        // The ledger is marked and the file is left in place as obsolete, so the table is never
        // overwritten from it.
        var existing = db.ExecuteScalar<long>("SELECT COUNT(*) FROM ModelConfig;");
        if (existing > 0)
        {
            Write(db, tx => SqliteStoreMigrationLedger.Set(
                db, tx, "model-config", "migrated",
                CodedText.Of("store.migration.model.config.pre.ledger",
                    "defterden once tasinmis (ModelConfig dolu)")));
            return ModelConfigReappeared(jsonPath);
        }

        // The whole snapshot is read before the transaction. The upserts and the ledger entry then
        // commit together, so a failure part way through keeps neither.
        var source = new ModelConfigStore(jsonPath).Snapshot();
        var summary = CodedText.Of(
            "store.migration.model.config.migrated", $"{source.Count} runner config'i tasindi",
            ("count", source.Count));
        Write(db, tx =>
        {
            foreach (var (runner, config) in source)
                SqliteModelConfigStore.Upsert(db, tx, runner, config);
            SqliteStoreMigrationLedger.Set(db, tx, "model-config", "migrated", summary);
        });
        // The rename happens after the commit. If the move throws, the ledger already says
        // migrated and the file stays, so the next run reports it as reappeared instead of seeding
        // it twice.
        var backup = BackupTarget(jsonPath);
        File.Move(jsonPath, backup);
        // The count is the number of runner entries in the snapshot, not the number of rows the
        // upserts changed.
        return new("model-config", MigrationStatus.Migrated, backup, source.Count, summary.Text);
    }

    /// <summary>
    ///   Taşıma tamamlandıktan sonra yeniden beliren model-config dosyası: tohumlanmaz,
    ///   dosyaya dokunulmaz, silinmesi istenir.
    /// </summary>
    static MigrationStep ModelConfigReappeared(string jsonPath) => new(
        "model-config", MigrationStatus.Obsolete,
        Detail: $"'{jsonPath}' model-config tasimasi tamamlandiktan sonra yeniden belirdi; tohumlanmadi, DB'nin ustune " +
                $"YAZILMADI. Model ayarlarinin evi ModelConfig ({ConductorMessages.For("tr").Text("place.providers")}); dosyayi silin.",
        Needs: true);

    /// <summary>
    ///   Proje klonu taşıması tamamlandıktan sonra yeniden beliren app-paths dosyası:
    ///   tohumlanmaz, dosyaya dokunulmaz, silinmesi istenir. Aksi halde null döner.
    /// </summary>
    MigrationStep? AppPathsReappeared(string jsonPath)
    {
        // Returning null tells Migrate to seed the file. Only an existing file plus a completed
        // project-checkouts step makes it obsolete, because by then app paths have moved on into
        // ProjectCheckouts.
        if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath)) return null;
        using var db = factory.Create();
        if (SqliteStoreMigrationLedger.Find(db, null, "project-checkouts") is not { Status: "migrated" }) return null;
        return new MigrationStep(
            "app-paths", MigrationStatus.Obsolete,
            Detail: string.Concat(
                $"'{jsonPath}' app-paths tasimasi tamamlandiktan sonra yeniden belirdi; tohumlanmadi, proje klonlarina ",
                $"dokunulmadi. Klonlarin evi ProjectCheckouts ({ConductorMessages.For("tr").Text("place.projects.clones")}); dosyayi silin."),
            Needs: true);
    }

    /// <summary>Dosya varsa tohumlar ve yedeğe taşır; yoksa adım atlanır.</summary>
    static MigrationStep MigrateFile(string step, string jsonPath, Func<string, int> seed)
    {
        // No file means no work and no ledger entry; the step is reported as skipped.
        if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
            return new(step, MigrationStatus.Skipped);

        // The delegate does the seeding and returns its count; MigrateFile opens no transaction of
        // its own around it.
        var seeded = seed(jsonPath);
        var backup = BackupTarget(jsonPath);
        File.Move(jsonPath, backup);
        return new(step, MigrationStatus.Migrated, backup, seeded);
    }

    /// <summary>
    ///   Emekli Conductor:Runner:Target değerini makine ayarına taşır; makinede zaten
    ///   bir değer varsa depo kazanır.
    /// </summary>
    MigrationStep MigrateRunnerTarget(string? retired)
    {
        // Runs after the other operator steps. Only a "migrated" ledger entry skips it, so a
        // "failed" entry below is tried again on the next run.
        const string step = "runner-target";
        using var db = factory.Create();
        var previous = SqliteStoreMigrationLedger.Find(db, null, step);
        if (previous is { Status: "migrated" })
            return new(step, MigrationStatus.Skipped);

        // A blank retired value is recorded as migrated, so a value set later is not picked up by
        // this step.
        if (string.IsNullOrWhiteSpace(retired))
        {
            Write(db, tx => SqliteStoreMigrationLedger.Set(
                db, tx, step, "migrated",
                CodedText.Of("store.migration.runner.target.unset", "Conductor:Runner:Target yazilmamis")));
            return new(step, MigrationStatus.Skipped);
        }

        string value;
        // The value returned by validation is what gets stored and compared below, not the raw
        // retired string.
        try { value = MachineSettingKeys.Validate("runner.target.default", retired); }
        catch (ConductorException exception)
        {
            // The failure is written with the exception's coded error as a part. Status "failed"
            // keeps the step eligible for another attempt.
            var detail = CodedText.Of("store.migration.runner.target.invalid",
                $"Conductor:Runner:Target='{retired}' tasinmadi: {exception.Message}", ("value", retired));
            CodedPart[] error = [CodedPart.Of("error", null, CodedError.From(exception), exception.Message)];
            Write(db, tx => SqliteStoreMigrationLedger.Set(
                db, tx, step, "failed", detail, error));
            return new(step, MigrationStatus.Failed,
                Detail: detail.Text, Needs: true);
        }

        // This read happens outside the transaction. A value already in MachineSettings means the
        // user's choice in the store takes priority over the retired config value.
        var existing = db.QueryFirstOrDefault<string?>(
            "SELECT Value FROM MachineSettings WHERE Key=@Key;", new { Key = "runner.target.default" });
        if (existing is not null)
        {
            // Kullanıcı çoktan makine deposunda seçmiş; eski değeri üzerine
            // YAZMAYIZ (depo kazanır), AMA seçim ile config arasındaki çatışmayı
            // oyalamadan bildiririz
            var keepDetail = CodedText.Of("store.migration.runner.target.kept",
                $"makinede runner.target.default='{existing}' zaten yazili; eski deger '{value}' YAZILMADI",
                ("key", "runner.target.default"), ("existing", existing), ("value", value));
            Write(db, tx => SqliteStoreMigrationLedger.Set(
                db, tx, step, "migrated", keepDetail));
            // Attention is only asked for when the two values differ ignoring case, e.g. existing
            // "ABC" and retired "abc" count as the same choice and need nothing.
            return new(step, MigrationStatus.Skipped,
                Detail: keepDetail.Text, Needs: !string.Equals(existing, value, StringComparison.OrdinalIgnoreCase));
        }

        var summary = CodedText.Of("store.migration.runner.target.migrated",
            $"runner.target.default='{value}' (Conductor:Runner:Target'tan)",
            ("key", "runner.target.default"), ("value", value));
        Write(db, tx =>
        {
            // A plain INSERT is used because the row was just found to be absent. The setting and
            // the ledger entry commit together.
            db.Execute("INSERT INTO MachineSettings (Key, Value, UpdatedAt) VALUES (@Key, @Value, @At);",
                new { Key = "runner.target.default", Value = value, At = SettingsClock.Now() }, tx);
            SqliteStoreMigrationLedger.Set(db, tx, step,
                "migrated", summary);
        });
        // No backup path: nothing is moved on disk, and exactly one setting is written.
        return new(step, MigrationStatus.Migrated, null, 1, summary.Text);
    }

    /// <summary>Eski dosya yeni deponun yanında yaşar; var olan yedeği aynı adla ezmez.</summary>
    internal static string BackupTarget(string jsonPath)
    {
        // For "x.json" this gives "x.json.bak". If that name is taken, a UTC timestamp in
        // yyyyMMddHHmmss form goes before ".bak", so an earlier backup is not overwritten by
        // File.Move.
        var target = jsonPath + ".bak";
        return File.Exists(target) ? $"{jsonPath}.{DateTime.UtcNow:yyyyMMddHHmmss}.bak" : target;
    }

    /// <summary>
    /// The count is how many entries the file loaded, which is reported as the seeded number
    /// whatever the store's Seed did with them.
    /// </summary>
    int SeedAppPaths(string path)
    {
        var paths = new AppPathsFile(path).Load();
        new SqliteAppPathsStore(factory).Seed(paths);
        return paths.Count;
    }

    // ---- İşletmecinin bildiği aktarımlar ----

    /// <summary>
    ///   İşletmeci ayarlarının aktarımlarını sırayla çalıştırır; registry tek sefer okunur
    ///   ve adımlar arasında paylaşılır.
    /// </summary>
    public async Task<MigrationReport> MigrateOperatorSettingsAsync(
        OperatorSettingsSources sources, CancellationToken ct)
    {
        // Wrapping the delegate defers the registry read until a step asks for it. A run where no
        // step needs the registry never calls it.
        var registry = new RegistryReading(sources.Registry);
        // Order is required: SeedSeatsFromHistory checks the ledger entries that MigrateLaneSeats
        // and MigrateLaneTreesAsync write earlier in this same run.
        List<MigrationStep> steps =
        [
            await MigrateProjectCheckoutsAsync(registry, sources.NormalizeRepoRoot, ct),
            MigrateLaneSeats(sources.LanesJsonPath),
            await MigrateLaneTreesAsync(registry, ct),
            SeedSeatsFromHistory(),
            MigrateRunnerTarget(sources.RetiredRunnerTarget),
            MigrateRunnerPaths(),
        ];
        return new MigrationReport(steps);
    }

    /// <summary>Eski runner yollarını <c>RunnerPathMigration</c> ile taşır.</summary>
    MigrationStep MigrateRunnerPaths()
    {
        // The whole step, including its ledger handling, is done by RunnerPathMigration on this
        // connection.
        using var db = factory.Create();
        return RunnerPathMigration.Run(db);
    }

    /// <summary>
    /// Turns AppPaths rows into ProjectCheckouts clones. There is no ledger check at the start, so
    /// the step runs every time, and rows it could not move stay in AppPaths to be tried again on
    /// the next run.
    /// </summary>
    async Task<MigrationStep> MigrateProjectCheckoutsAsync(
        RegistryReading registry, Func<string, CancellationToken, Task<RepoRootReading>> normalize,
        CancellationToken ct)
    {
        const string step = "project-checkouts";
        using var db = factory.Create();
        // Rows are split by whether their value is blank. Blank rows are only ever deleted; filled
        // rows are the ones mapped to a project and repo root.
        var paths = SqliteAppPathsStore.Read(db, null);
        var blankKeys = paths.Where(r => string.IsNullOrWhiteSpace(r.Value)).Select(r => r.Key).ToList();
        var filled = paths.Where(r => !string.IsNullOrWhiteSpace(r.Value)).ToList();

        // Dolu kayıt yoksa registry okunmaz; boş değerli anahtarlar atılır.
        if (filled.Count == 0)
        {
            // With nothing filled, the registry is never read. Blank keys are deleted and the step
            // is recorded as migrated, with a summary saying whether any were dropped.
            var dropped = blankKeys.Count == 0
                ? CodedText.Of("store.migration.project.checkouts.none", "tasinacak kayit yok")
                : CodedText.Of("store.migration.project.checkouts.blank.dropped",
                    $"{blankKeys.Count} bos degerli anahtar atildi", ("count", blankKeys.Count));
            Write(db, tx => { DeleteAppPaths(db, tx, blankKeys);
                SqliteStoreMigrationLedger.Set(db, tx, step, "migrated", dropped); });
            // Detail stays null when there was nothing to drop, keeping a quiet run quiet.
            return new(step, MigrationStatus.Skipped, Detail: blankKeys.Count == 0 ? null : dropped.Text);
        }

        // A registry failure postpones the step without touching AppPaths, so apps keep resolving
        // through the old rows.
        var (projects, failure) = await registry.GetAsync(ct);
        if (failure is not null)
            return Postpone(db, step, "store.migration.project.checkouts.deferred",
                $"registry OLCULEMEDI ({failure}); {filled.Count} dolu app-paths kaydi yerinde",
                "app cozumu eski yoldan devam ediyor",
                ("error", failure), ("count", filled.Count));

        var moved = new List<(string Key, string Project, string Root)>();
        var left = new List<CodedPart>();
        // Each filled row ends up in exactly one of moved or left. Left rows get a coded reason
        // and are not deleted.
        foreach (var (key, path) in filled)
        {
            // No project match (see KeyProject) means the key cannot be placed under any registry
            // project.
            var project = KeyProject(key, projects!);
            if (project is null)
            {
                left.Add(CodedText.Of("store.migration.project.checkouts.left.no.project",
                    $"{key}: kimligin gordugu registry'de onek projesi ve app'i yok",
                    ("key", key)).Part("left"));
                continue;
            }
            // The delegate returns either a Root or a Failure. A null Root leaves the row, with
            // the failure text recorded.
            var root = await normalize(path, ct);
            if (root.Root is null)
            {
                left.Add(CodedText.Of("store.migration.project.checkouts.left.root.unresolved",
                    $"{key}: repo koku cozulemedi ({root.Failure})", ("key", key), ("failure", root.Failure!)).Part("left"));
                continue;
            }
            moved.Add((key, project, root.Root));
        }

        // Keys that resolve to the same project and root, compared ignoring case, become one
        // clone. For example, two keys of project "p" that both normalize to the same repo root
        // give a single ProjectCheckouts row.
        var clones = moved.Select(m => (m.Project, m.Root)).Distinct(ProjectRootComparer.Instance).ToList();
        var cloneLines = clones.Select(c => $"{c.Project}={c.Root}").ToArray();
        var summary = CodedText.Of("store.migration.project.checkouts.migrated",
            $"{filled.Count} dolu kayit -> {clones.Count} klon ({string.Join(", ", cloneLines)})"
            + (blankKeys.Count == 0 ? "" : $"; {blankKeys.Count} bos anahtar atildi")
            + (left.Count == 0 ? "" : $"; TASINAMAYAN {left.Count} kayit AppPaths'te kaldi: {string.Join(" | ", left.Select(l => l.Text))}"),
            ("filled", filled.Count), ("clones", cloneLines), ("blank", blankKeys.Count));
        // ON CONFLICT DO NOTHING keeps clones that already exist. Only blank and moved keys are
        // deleted, and the left reasons go into the ledger as parts, all in one transaction.
        Write(db, tx =>
        {
            foreach (var (project, root) in clones)
                db.Execute(
                    "INSERT INTO ProjectCheckouts (Project, Path, AddedAt) VALUES (@Project, @Path, @At) ON CONFLICT DO NOTHING;",
                    new { Project = project, Path = root, At = SettingsClock.Now() }, tx);
            DeleteAppPaths(db, tx, blankKeys.Concat(moved.Select(m => m.Key)));
            SqliteStoreMigrationLedger.Set(db, tx, step, "migrated", summary, left);
        });
        // The count is distinct clones, not rows. Needs is set while any row stays behind in
        // AppPaths.
        return new(step, MigrationStatus.Migrated, null, clones.Count, summary.Text, Needs: left.Count > 0);
    }

    /// <summary>
    /// Runs one DELETE per key inside the caller's transaction; an empty key list deletes nothing.
    /// </summary>
    static void DeleteAppPaths(IDbConnection db, IDbTransaction tx, IEnumerable<string> keys)
    {
        foreach (var key in keys)
            db.Execute("DELETE FROM AppPaths WHERE Key=@Key;", new { Key = key }, tx);
    }

    /// <summary>
    /// Follows the same ledger and reappearance rules as model-config, for lanes.json into
    /// LaneSeats.
    /// </summary>
    MigrationStep MigrateLaneSeats(string? lanesJsonPath)
    {
        const string step = "lane-seats";
        using var db = factory.Create();
        var ledger = SqliteStoreMigrationLedger.Find(db, null, step);
        var present = !string.IsNullOrWhiteSpace(lanesJsonPath) && File.Exists(lanesJsonPath);
        // After completion, a lanes.json that shows up again is reported as obsolete and never
        // written over the database.
        if (ledger is { Status: "migrated" })
            return present
                ? new(step, MigrationStatus.Obsolete,
                    Detail: $"'{lanesJsonPath}' tasima tamamlandiktan sonra yeniden belirdi; DB'nin ustune YAZILMADI. Yuva " +
                            $"kayitlarinin evi LaneSeats ({ConductorMessages.For("tr").Text("place.projects.lanes")}); dosyayi silin.",
                    Needs: true)
                : new(step, MigrationStatus.Skipped);

        // Absence is recorded as migrated so a later file counts as reappeared.
        if (!present)
        {
            Write(db, tx => SqliteStoreMigrationLedger.Set(
                db, tx, step, "migrated", CodedText.Of("store.migration.lane.seats.absent", "lanes.json yok; tasinacak kayit yok")));
            return new(step, MigrationStatus.Skipped);
        }

        LanesConfig config;
        // Only failures that ExpectedFailures accepts are caught and recorded as "failed" for a
        // retry. Any other exception leaves the method with no ledger write.
        try { config = new LanesFile(lanesJsonPath!).Load(); }
        catch (Exception exception) when (ExpectedFailures.IsExpected(exception))
        {
            var detail = CodedText.Of("store.migration.lane.seats.unreadable",
                ConductorMessages.Text("host.lane.seats.migration.unreadable", ("path", lanesJsonPath!), ("error", exception.Message)),
                ("path", lanesJsonPath!), ("error", exception.Message));
            Write(db, tx => SqliteStoreMigrationLedger.Set(db, tx, step, "failed", detail));
            return new(step, MigrationStatus.Failed, Detail: detail.Text, Needs: true);
        }

        // The summary is built before the transaction so the same text goes into both the ledger
        // and the returned step.
        var summary = CodedText.Of("store.migration.lane.seats.migrated",
            $"{config.Count} yuva kaydi tasindi", ("count", config.Count));
        Write(db, tx =>
        {
            // Every seat is upserted in the same transaction as the ledger entry.
            foreach (var seat in config.Seats)
                SqliteLaneSeatStore.Upsert(db, tx, seat);
            SqliteStoreMigrationLedger.Set(db, tx, step, "migrated", summary);
        });
        // The file is renamed only after the commit, as with model-config.
        var backup = BackupTarget(lanesJsonPath!);
        File.Move(lanesJsonPath!, backup);
        return new(step, MigrationStatus.Migrated, backup, config.Count, summary.Text);
    }

    /// <summary>
    /// Moves LaneKeys rows into LaneTrees with their project, app, module and lane taken from the
    /// path. There is no ledger check at the start, so rows that could not be parsed stay in
    /// LaneKeys and are tried again on every run.
    /// </summary>
    async Task<MigrationStep> MigrateLaneTreesAsync(RegistryReading registry, CancellationToken ct)
    {
        const string step = "lane-trees";
        using var db = factory.Create();
        var rows = db.Query<LaneKeyRow>(
            "SELECT WorktreeKey, WorktreePath, KeyId, RecordedAt FROM LaneKeys;").ToList();
        // An empty LaneKeys table marks the step migrated without reading the registry, which also
        // clears lane-seat-history's precondition.
        if (rows.Count == 0)
        {
            Write(db, tx => SqliteStoreMigrationLedger.Set(
                db, tx, step, "migrated", CodedText.Of("store.migration.lane.trees.none", "tasinacak kayit yok")));
            return new(step, MigrationStatus.Skipped);
        }

        // The registry result may already be cached by the project-checkouts step earlier in the
        // same run, failure included.
        var (projects, failure) = await registry.GetAsync(ct);
        if (failure is not null)
            return Postpone(db, step, "store.migration.lane.trees.deferred",
                $"registry OLCULEMEDI ({failure}); {rows.Count} serit kaydi LaneKeys'te",
                "PAT kimligi oradan okunmaya devam ediyor",
                ("error", failure), ("count", rows.Count));

        var moved = new List<(LaneKeyRow Row, LaneTreeOwner Owner)>();
        var left = new List<CodedPart>();
        foreach (var row in rows)
        {
            // Every row is parsed; a failed parse keeps the row with its coded reason prefixed by
            // the path.
            var owner = ParseLaneTree(row.WorktreePath, projects!);
            if (owner.FailureText is { } fail)
                left.Add(new CodedPart("left", null, fail.Code, fail.Params, $"{row.WorktreePath}: {fail.Text}"));
            else moved.Add((row, owner));
        }

        // The moved count comes out of total rows, e.g. "3/5" when two rows could not be parsed.
        var summary = CodedText.Of("store.migration.lane.trees.migrated",
            $"{moved.Count}/{rows.Count} serit kaydi tasindi"
            + (left.Count == 0 ? "" : $"; TASINAMAYAN {left.Count} kayit LaneKeys'te kaldi: {string.Join(" | ", left.Select(l => l.Text))}"),
            ("moved", moved.Count), ("total", rows.Count));
        Write(db, tx =>
        {
            // Each row is inserted and then deleted from LaneKeys in the same transaction. When a
            // LaneTrees row with that key already exists, the insert is ignored but the LaneKeys
            // row is still removed.
            foreach (var (r, owner) in moved)
            {
                db.Execute(
                    """
                    INSERT INTO LaneTrees (WorktreeKey, WorktreePath, Project, App, Module, Lane, KeyId, PreparedAt)
                    VALUES (@Key, @Path, @Project, @App, @Module, @Lane, @KeyId, @At) ON CONFLICT(WorktreeKey) DO NOTHING;
                    """,
                    new
                    {
                        Key = r.WorktreeKey, Path = r.WorktreePath, owner.Project, owner.App,
                        owner.Module, owner.Lane, KeyId = r.KeyId, At = r.RecordedAt,
                    }, tx);
                db.Execute("DELETE FROM LaneKeys WHERE WorktreeKey=@Key;", new { Key = r.WorktreeKey }, tx);
            }
            SqliteStoreMigrationLedger.Set(db, tx, step, "migrated", summary, left);
        });
        // The count is rows moved. Needs is set while any row stays in LaneKeys.
        return new(step, MigrationStatus.Migrated, null, moved.Count, summary.Text, Needs: left.Count > 0);
    }

    /// <summary>
    ///   Anahtarın ait olduğu projeyi bulur: anahtar proje adının kendisiyse ya da
    ///   «proje-app» önekiyle başlıyorsa o proje; birden çok eşleşmede en uzun proje adı kazanır.
    /// </summary>
    internal static string? KeyProject(string key, IdentityProjectList registry)
        => registry.Items
            .Where(p => !string.IsNullOrWhiteSpace(p.Slug)
                        && (string.Equals(key, p.Slug, StringComparison.OrdinalIgnoreCase)
                            || key.StartsWith(p.Slug + "-", StringComparison.OrdinalIgnoreCase)
                               && LongestPrefix(key[(p.Slug.Length + 1)..], p.Apps.Select(a => a.Slug)) is not null))
            .OrderByDescending(p => p.Slug.Length)
            .Select(p => p.Slug)
            .FirstOrDefault();

    /// <summary>
    /// Returns the longest candidate that equals the key or is followed by "-" in it, ignoring
    /// case. For candidates "web" and "web-admin", the key "web-admin-x" gives "web-admin"; for
    /// "webshop" neither candidate matches, so the result is null.
    /// </summary>
    internal static string? LongestPrefix(string key, IEnumerable<string> candidates)
        => candidates.Where(c => !string.IsNullOrWhiteSpace(c))
            .Where(c => string.Equals(key, c, StringComparison.OrdinalIgnoreCase)
                        || key.StartsWith(c + "-", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.Length)
            .FirstOrDefault();

    /// <summary>
    ///   Tur defterinde ve şerit ağaçlarında geçen proje/şerit çiftlerinden eksik koltukları
    ///   tohumlar; lane-seats ve lane-trees tamamlanmadan ertelenir.
    /// </summary>
    MigrationStep SeedSeatsFromHistory()
    {
        // Adds LaneSeats rows for project and lane pairs that appear in TurnLedger or LaneTrees
        // but have no seat yet.
        const string step = "lane-seat-history";
        using var db = factory.Create();
        var previous = SqliteStoreMigrationLedger.Find(db, null, step);
        if (previous is { Status: "migrated" })
            return new(step, MigrationStatus.Skipped);

        // Tohum, bu iki aktarım tamamlanmadan çalışmaz.
        var pending = new[] { "lane-seats", "lane-trees" }
            .Where(s => SqliteStoreMigrationLedger.Find(db, null, s) is not { Status: "migrated" }).ToList();
        if (pending.Count > 0)
        {
            var detail = CodedText.Of("store.migration.lane.seat.history.deferred",
                $"on kosul tamamlanmadi ({string.Join(", ", pending)}); tohum bir sonraki acilista denenecek",
                ("pending", pending.ToArray()));
            // Deferred is not "migrated", so the next run checks the preconditions again.
            Write(db, tx => SqliteStoreMigrationLedger.Set(db, tx, step, "deferred", detail));
            return new(step, MigrationStatus.Deferred, Detail: detail.Text, Needs: true);
        }

        var seeded = new List<string>();
        Write(db, tx =>
        {
            // SQL UNION removes exact duplicates. After blanks are dropped and values trimmed,
            // pairs are de-duplicated ignoring case with the same two-string comparer and sorted
            // ordinally for a stable insertion order.
            var history = db.Query<(string Project, string Lane)>(
                                   "SELECT Project, Lane FROM TurnLedger\nUNION\nSELECT Project, Lane FROM LaneTrees", transaction: tx)
                .Where(p => !string.IsNullOrWhiteSpace(p.Project) && !string.IsNullOrWhiteSpace(p.Lane))
                .Select(p => (Project: p.Project.Trim(), Lane: p.Lane.Trim()))
                .Distinct(ProjectRootComparer.Instance)
                .OrderBy(p => p.Project, StringComparer.Ordinal).ThenBy(p => p.Item2, StringComparer.Ordinal);
            foreach (var (project, lane) in history)
            {
                // The affected row count is how a new seat is told apart from one that already
                // existed. Only new ones are listed.
                var inserted = db.Execute(
                    """
                    INSERT INTO LaneSeats (Project, Lane, UpdatedAt) VALUES (@Project, @Lane, @At)
                    ON CONFLICT(Project, Lane) DO NOTHING;
                    """,
                    new { Project = project, Lane = lane, At = SettingsClock.Now() }, tx);
                if (inserted > 0) seeded.Add($"{project}/{lane}");
            }
            // The ledger summary names every seeded seat, or says none were needed.
            SqliteStoreMigrationLedger.Set(db, tx, step, "migrated",
                seeded.Count == 0
                    ? CodedText.Of("store.migration.lane.seat.history.none", "gecmiste kayitsiz koltuk yok")
                    : CodedText.Of("store.migration.lane.seat.history.seeded",
                        $"gecmisten: {string.Join(", ", seeded)}", ("seats", seeded.ToArray())));
        });
        // Seeded seats have an empty role and target, so any seat added here asks for attention.
        return new(step, MigrationStatus.Migrated, null, seeded.Count,
            seeded.Count == 0 ? null : $"gecmisten {seeded.Count} koltuk eklendi (rol/hedef bos): {string.Join(", ", seeded)}",
            Needs: seeded.Count > 0);
    }

    /// <summary>
    ///   Registry okunamadığında aktarımı erteler. Aktarım daha önce tamamlanmışsa defter
    ///   değiştirilmez; değilse adım deftere ertelenmiş olarak yazılır.
    /// </summary>
    static MigrationStep Postpone(IDbConnection db, string step, string code,
        string reason, string legacyReader, params (string Key, object Value)[] parameters)
    {
        // Reads the current ledger entry to decide whether this deferral may overwrite it.
        var current = SqliteStoreMigrationLedger.Find(db, null, step);
        // A completed step keeps its "migrated" entry, so the new store stays in use. Only the
        // returned step says deferred, for the rows still waiting.
        if (current is { Status: "migrated" })
            return new(step, MigrationStatus.Deferred,
                Detail: $"{reason}; tasima daha once TAMAMLANDI ve oyle kalir (yeni depo okunmaya devam eder), " +
                        "kalan kayitlar bir sonraki acilista yeniden denenecek.",
                Needs: true);
        var detail = CodedText.Of(code, $"{reason}; {legacyReader}. Bir sonraki acilista yeniden denenecek.", parameters);
        // The deferral is committed on its own, since the caller wrote nothing else in this step.
        using (var transaction = db.BeginTransaction())
        {
            SqliteStoreMigrationLedger.Set(db, transaction, step,
                "deferred", detail);
            transaction.Commit();
        }
        return new(step, MigrationStatus.Deferred, Detail: detail.Text, Needs: true);
    }

    /// <summary>
    /// Caches one registry read, or its failure, for the lifetime of a single
    /// MigrateOperatorSettingsAsync call.
    /// </summary>
    sealed class RegistryReading
    {
        /// <summary>
        /// The delegate is called at most once: after the first call, result holds either the list
        /// or a failure message.
        /// </summary>
        Func<CancellationToken, Task<IdentityProjectList>> read;
        (IdentityProjectList? Items, string? Failure)? result;

        public RegistryReading(Func<CancellationToken, Task<IdentityProjectList>> read) => this.read = read;

        /// <summary>Registry'i bir kez okur ve sonucu (ya da hatayı) sonraki çağrılar için saklar.</summary>
        public async Task<(IdentityProjectList? Items, string? Failure)> GetAsync(CancellationToken ct)
        {
            // A failure is cached as well, so later steps get the same failure instead of reading
            // the registry again.
            if (result is var cached and not null) return cached.Value;
            // Exceptions that ExpectedFailures does not accept propagate and leave result unset,
            // so a later call would try the read again.
            try { result = (await read(ct), null); }
            catch (Exception exception) when (ExpectedFailures.IsExpected(exception, ct))
            { result = (null, exception.Message); }
            return result.Value;
        }
    }

    /// <summary>
    /// FailureText set means the row could not be placed; the other fields are only meaningful when
    /// it is null.
    /// </summary>
    internal sealed record LaneTreeOwner(string Project, string? App, string? Module, string Lane, CodedText? FailureText)
    {
        /// <summary>
        /// Plain-text view of the failure; null when the parse succeeded.
        /// </summary>
        public string? Failure => FailureText?.Text;

        /// <summary>
        /// Project and Lane are empty strings here, and callers check FailureText rather than these
        /// fields.
        /// </summary>
        public static LaneTreeOwner Fail(CodedText failure)
            => new(string.Empty, null, null, string.Empty, failure);
    }

    /// <summary>
    /// Example: ".../shop-api-core/prepare-blue" gives lane "blue" and compound "shop-api-core".
    /// With a registry project "shop" that has app "api", the result is project "shop", app "api",
    /// module "core".
    /// </summary>
    internal static LaneTreeOwner ParseLaneTree(string worktreePath, IdentityProjectList registry)
    {
        // Both separators are split on and empty segments are dropped, so trailing slashes and
        // mixed separators still give the right last two folders.
        var parts = worktreePath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        var leaf = parts.Length == 0 ? string.Empty : parts[^1];
        var compound = parts.Length > 1 ? parts[^2] : string.Empty;
        // A leaf that is exactly "prepare-", or that lacks the prefix, has no lane name and fails.
        if (!leaf.StartsWith(LaneTreePrefix, StringComparison.OrdinalIgnoreCase) || leaf.Length == LaneTreePrefix.Length)
            return LaneTreeOwner.Fail(CodedText.Of("store.migration.lane.trees.left.name",
                $"agac adi '{LaneTreePrefix}{{serit}}' degil ('{leaf}')",
                ("path", worktreePath), ("leaf", leaf), ("prefix", LaneTreePrefix)));
        // The lane keeps its original case; only the prefix check ignores case.
        var lane = leaf[LaneTreePrefix.Length..];
        // The project is the longest registry slug that equals the parent folder or starts it
        // followed by "-".
        var project = LongestPrefix(compound, registry.Items.Select(p => p.Slug));
        if (project is null)
            return LaneTreeOwner.Fail(CodedText.Of("store.migration.lane.trees.left.project",
                $"'{compound}' icin registry'de onek projesi yok",
                ("path", worktreePath), ("compound", compound)));
        // Whatever follows "project-" is the app and module part. It is empty when the folder is
        // just the project slug.
        var rest = compound.Length == project.Length ? string.Empty : compound[(project.Length + 1)..];
        // A folder that is only the project name yields no app and no module.
        if (rest.Length == 0) return new(project, null, null, lane, null);
        // The project is looked up again ignoring case to get its app list. This always finds it,
        // since the match above came from the same Items.
        var app = LongestPrefix(rest, registry.Items.First(p => string.Equals(p.Slug, project, StringComparison.OrdinalIgnoreCase))
            .Apps.Select(a => a.Slug));
        if (app is null)
            return LaneTreeOwner.Fail(CodedText.Of("store.migration.lane.trees.left.app",
                $"'{rest}' {project} projesinin registry app listesinde yok",
                ("path", worktreePath), ("rest", rest), ("project", project)));
        // Text after "app-" becomes the module. When rest equals the app, there is no module.
        var module = rest.Length == app.Length ? null : rest[(app.Length + 1)..];
        return new(project, app, module, lane, null);
    }

    /// <summary>
    /// Commit runs only if work finishes. An exception leaves the transaction to be disposed
    /// without a commit, so none of its writes are kept.
    /// </summary>
    static void Write(IDbConnection db, Action<IDbTransaction> work)
    {
        using var transaction = db.BeginTransaction();
        work(transaction);
        transaction.Commit();
    }

    /// <summary>Serit anahtarı tablosunun burada kullanılan sütunları: kimlik anahtarı, yol, zaman.</summary>
    sealed class LaneKeyRow
    {
        /// <summary>
        /// Empty-string defaults keep the non-nullable columns from being null when Dapper maps a
        /// row.
        /// </summary>
        public string WorktreeKey { get; init; } = "";
        public string WorktreePath { get; init; } = "";
        public string? KeyId { get; init; }
        public string RecordedAt { get; init; } = "";
    }

    /// <summary>
    ///   İki parçalı çiftleri büyük/küçük harf gözetmeden karşılaştırır.
    /// </summary>
    sealed class ProjectRootComparer : IEqualityComparer<(string Project, string Root)>
    {
        /// <summary>
        /// The comparer has no state, so one shared instance serves every Distinct call.
        /// </summary>
        public static readonly ProjectRootComparer Instance = new();
        /// <summary>
        /// The comparer is used for both (project, root) pairs and (project, lane) pairs, since
        /// only the two string fields matter.
        /// </summary>
        public bool Equals((string Project, string Root) x, (string Project, string Root) y)
            => string.Equals(x.Project, y.Project, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Root, y.Root, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Uppercasing both parts gives strings that differ only in case the same hash, which keeps
        /// hashing consistent with the case-insensitive Equals.
        /// </summary>
        public int GetHashCode((string Project, string Root) obj)
            => HashCode.Combine(obj.Project.ToUpperInvariant(), obj.Root.ToUpperInvariant());
    }
}
