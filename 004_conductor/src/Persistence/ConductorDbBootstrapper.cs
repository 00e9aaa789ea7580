/*
 * Brings a SQLite database up to the schema this class knows by replaying numbered steps, with the
 * database's user_version holding the number of the last step applied. InitializeTo reads that
 * number first and throws ConductorDataGuardException, before any change, when it exceeds the last
 * step's number. Otherwise it switches the journal to WAL and runs each later step up to the
 * target in a transaction of its own, writing the step's number into user_version before the
 * commit. Steps touch the database only through Execute, TableExists and ColumnExists, each
 * enlisted in the step's transaction, and most guard their DDL with IF NOT EXISTS or a table_info
 * check so existing objects are left as they are. Column lists, rebuild scripts and value renames
 * come from ConductorDbSchema, and the run ends by handing the connection to
 * ProbeRegisterGrainMigration.Run, whose report is returned.
 */
using System.Data;
using System.Globalization;

namespace PriroTec.Conductor.Persistence;

/// <summary>
/// Conductor DB bootstrap. The schema is the versioned step list below together with <see cref="ConductorDbSchema" />.
/// A database NEWER than this build knows is refused before anything is touched ('data.schema.newer'); an older
/// one is upgraded a step at a time, each step together with its own <c>user_version</c> increment.
/// </summary>
public sealed class ConductorDbBootstrapper
{
    /// <summary>
    /// The schema, in order. Every structural step carries its own <c>user_version</c>: the type declares
    /// exactly the versions below and no others, so an un-versioned mutation is unrepresentable.
    /// </summary>
    private static readonly IReadOnlyList<SchemaStep> Steps =
    [
        new(1, ApplyBaseline),
        new(2, (conn, tx) =>
        {
            // Step 2 only adds and drops indexes, so no row changes. IX_BuildJobs_AddressNoCase is
            // created before IX_BuildJobs_Address is dropped, and both sit in the step's
            // transaction, so a failure between them rolls both back. SQLite picks a partial index
            // such as IX_TurnLedger_Sessions or IX_TurnLedger_UsagePending only when the query's
            // WHERE clause implies the index's WHERE condition, so queries meant to use them have
            // to state those conditions.
            Execute(conn, tx, """
                              -- Q5 olcum kimligi paylasimi: anahtar + en yeni once.
                              CREATE INDEX IF NOT EXISTS IX_BuildJobs_Measurement ON BuildJobs (MeasurementKey, QueuedAt);
                              -- Q6 acilista kesilen isler.
                              CREATE INDEX IF NOT EXISTS IX_BuildJobs_Status ON BuildJobs (Status);
                              -- FindByAddress commit'i harf duyarsiz karsilastirir; BINARY index o kolda kullanilamazdi.
                              CREATE INDEX IF NOT EXISTS IX_BuildJobs_AddressNoCase ON BuildJobs (TaskNumber, PhaseNumber, "Commit" COLLATE NOCASE);
                              DROP INDEX IF EXISTS IX_BuildJobs_Address;
                              -- Q1 acik turlar, en yeni once. (Lane, ClosedAt) index'i Lane'siz sorguda kullanilamaz.
                              CREATE INDEX IF NOT EXISTS IX_TurnLedger_Open ON TurnLedger (ClosedAt, CreatedAt);
                              -- Q2 agactaki son oturum: oturumlu satirlar CreatedAt sirasiyla okunur ve ilk eslesmede durur.
                              CREATE INDEX IF NOT EXISTS IX_TurnLedger_Sessions ON TurnLedger (CreatedAt) WHERE SessionId IS NOT NULL;
                              -- Q3 kullanimi olculmemis kapali turlar (geriye donuk doldurma adaylari); kume kucuk kalir.
                              CREATE INDEX IF NOT EXISTS IX_TurnLedger_UsagePending ON TurnLedger (CreatedAt)
                                  WHERE ClosedAt IS NOT NULL AND UsageStatus IS NULL;
                              -- Q4 kullanim okumasi proje suzgeciyle.
                              CREATE INDEX IF NOT EXISTS IX_TurnLedger_Project ON TurnLedger (Project, CreatedAt);
                              CREATE INDEX IF NOT EXISTS IX_ProbeRuns_Sweep ON ProbeRuns (SweepId, CreatedAt);
                              CREATE INDEX IF NOT EXISTS IX_ProbeRuns_Status ON ProbeRuns (Status);
                              """);
        }),
        new(3, (conn, tx) =>
        {
            // Step 3 creates five tables, each with IF NOT EXISTS, so a table that already exists
            // keeps its rows and its definition. COLLATE NOCASE on key columns makes those keys
            // case-insensitive: once ('alpha', '/src/a') is in ProjectCheckouts, inserting
            // ('Alpha', '/SRC/A') violates the primary key. LaneTrees keys on WorktreeKey with the
            // default binary comparison, so keys differing only in case are separate rows unless
            // writers normalize them. LaneSeats.Enabled has neither NOT NULL nor a default, which
            // is what lets NULL and 0 stay distinct values.
            Execute(conn, tx, """
                              -- P1: makine-yerel kayit yalniz proje -> klon yolu (repo koku, normalize). App'in reposu klonun taban
                              -- ref'indeki worktree-scopes.json'dan cozulur; burada app YOKTUR.
                              CREATE TABLE IF NOT EXISTS ProjectCheckouts (
                                  Project TEXT NOT NULL COLLATE NOCASE,
                                  Path    TEXT NOT NULL COLLATE NOCASE,
                                  AddedAt TEXT NOT NULL,
                                  PRIMARY KEY (Project, Path)
                              );

                              -- P4: serit ayari (lanes.json yerine). Enabled NULL = acik, 0 = kapali (ayrim korunur). Profile icin FK yok:
                              -- yazim ucu bilinmeyen profili reddeder, cozum-ani turn.profile.unresolved kapisi aynen kalir.
                              CREATE TABLE IF NOT EXISTS LaneSeats (
                                  Project    TEXT NOT NULL COLLATE NOCASE,
                                  Lane       TEXT NOT NULL COLLATE NOCASE,
                                  Role       TEXT,
                                  Target     TEXT,
                                  ClaudePath TEXT,
                                  Enabled    INTEGER,
                                  Profile    TEXT,
                                  UpdatedAt  TEXT NOT NULL,
                                  PRIMARY KEY (Project, Lane)
                              );

                              -- P6: serit durumu (LaneKeys'in yerini alir). Anahtar normalize agac yoludur; damga kolonlari F6'nin
                              -- profil damgasidir ve bos dogar (ilk dispatch seridi bir kez tazeler). App NULL = app'siz hazirlanan agac.
                              CREATE TABLE IF NOT EXISTS LaneTrees (
                                  WorktreeKey    TEXT NOT NULL PRIMARY KEY,
                                  WorktreePath   TEXT NOT NULL,
                                  Project        TEXT NOT NULL,
                                  App            TEXT,
                                  Module         TEXT,
                                  Lane           TEXT NOT NULL,
                                  KeyId          TEXT,
                                  PreparedAt     TEXT,
                                  PreparedCommit TEXT,
                                  StampRole      TEXT,
                                  StampWorkType  TEXT,
                                  StampScope     TEXT,
                                  StampStack     TEXT,
                                  StampTier      TEXT
                              );

                              -- P5: makine varsayilanlari; yalniz operatorun acikca yazdigi deger, kod varsayilani yok.
                              CREATE TABLE IF NOT EXISTS MachineSettings (
                                  Key       TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                                  Value     TEXT NOT NULL,
                                  UpdatedAt TEXT NOT NULL
                              );

                              -- Tasima adimlarinin durumu (conductor-operator-settings-store K4): basarisiz ve ertelenmis tasima ayri
                              -- durumdur, bos defter gibi okunmaz; tamamlanmis tasimadan sonra beliren dosya DB'yi ezmez.
                              CREATE TABLE IF NOT EXISTS StoreMigrations (
                                  Step      TEXT NOT NULL PRIMARY KEY,
                                  Status    TEXT NOT NULL,   -- migrated | failed | deferred
                                  Detail    TEXT,
                                  UpdatedAt TEXT NOT NULL
                              );
                              """);
        }),
        new(4, ApplyLaneIdentity),
        new(5, ApplyRequesterAddress),
        new(6, (conn, tx) =>
        {
            // Step 6 keeps one root path per project; Project compares without case, so 'Alpha'
            // and 'alpha' share one row, while Path keeps binary comparison.
            Execute(conn, tx, """
                              CREATE TABLE IF NOT EXISTS ProjectRoots (
                                  Project   TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                                  Path      TEXT NOT NULL,
                                  UpdatedAt TEXT NOT NULL
                              );
                              """);
        }),
        new(7, (conn, tx) =>
        {
            // Step 7: SQLite treats NULLs in a unique index as distinct, so a plain index on
            // Project would accept the same Rule and Intent twice with a NULL Project. Mapping
            // NULL to '' in the index expression makes a second ('r', 'all', NULL) collide with
            // the first, and also with ('r', 'all', ''). Steps 23 and 25 replace this index under
            // the same name with wider keys.
            Execute(conn, tx, """
                              CREATE TABLE IF NOT EXISTS TurnPermissionRules (
                                  Id        INTEGER PRIMARY KEY AUTOINCREMENT,
                                  Rule      TEXT NOT NULL,
                                  Intent    TEXT NOT NULL,   -- all | do
                                  Project   TEXT,
                                  Note      TEXT,
                                  UpdatedAt TEXT NOT NULL
                              );
                              CREATE UNIQUE INDEX IF NOT EXISTS UX_TurnPermissionRules_Key
                                  ON TurnPermissionRules (Rule, Intent, IFNULL(Project, ''));
                              """);
        }),
        new(8, (conn, tx) =>
        {
            // Calisma klasoru Apply sonuc damgasi. KeyId/KeyExpiresAt son BASARILI mint'in, AppliedAt/
            // ApplyOutcome ise EN SON Apply denemesinin sonucudur.
            Execute(conn, tx, """
                              CREATE TABLE IF NOT EXISTS WorkFolders (
                                  Id                 INTEGER PRIMARY KEY AUTOINCREMENT,
                                  Path               TEXT    NOT NULL COLLATE NOCASE,
                                  Editor             TEXT    NOT NULL,   -- claude-code | cursor
                                  Project            TEXT    NOT NULL,
                                  Role               TEXT    NOT NULL,
                                  Surface            TEXT    NOT NULL,   -- mcp | sandbox
                                  CoordinatorMcp     INTEGER NOT NULL,   -- 1 = Apply 'mcp conductor' koordinator girisini yazar
                                  PatLifetimeSeconds INTEGER NOT NULL,   -- mint'te istenen sure; sunucu kirpabilir (KeyExpiresAt gercek bitistir)
                                  KeyId              TEXT,               -- son basarili Apply'in child PAT KeyId'si; NULL = henuz mint yok
                                  KeyExpiresAt       TEXT,               -- o PAT'in sunucunun dondurdugu bitisi
                                  AppliedAt          TEXT,               -- son Apply'in ani; NULL = hic uygulanmadi
                                  ApplyOutcome       TEXT,               -- ok | partial | failed
                                  UpdatedAt          TEXT    NOT NULL
                              );
                              CREATE UNIQUE INDEX IF NOT EXISTS UX_WorkFolders_Path ON WorkFolders (Path);
                              """);
        }),
        new(9, (conn, tx) =>
        {
            // Step 9 keys both tables on a NOCASE text column, so 'Gateway' and 'gateway' address
            // one row; no constraint checks the key formats named in the comments. Every
            // CredentialSlots column except Slot and UpdatedAt is nullable, which lets step 10
            // insert merged rows that carry only Slot, LaneSelected and UpdatedAt.
            Execute(conn, tx, """
                              -- Esleme anahtari: gateway | coordinator | parent:{rol}.
                              CREATE TABLE IF NOT EXISTS CredentialProfiles (
                                  Key         TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                                  ProfileSlug TEXT NOT NULL,
                                  ActorRole   TEXT,
                                  UpdatedAt   TEXT NOT NULL
                              );

                              -- Yuva anahtari: gateway | coordinator | parent:{proje}:{rol}. Teslim kolonlari birlikte dolar; KeyId NULL = akistan
                              -- teslim yok. Projects ve SelectedScopes JSON dizisidir (sirali).
                              CREATE TABLE IF NOT EXISTS CredentialSlots (
                                  Slot           TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                                  LaneSelected   INTEGER,
                                  ProfileSlug    TEXT,
                                  Projects       TEXT,
                                  ActorRole      TEXT,
                                  SelectedScopes TEXT,
                                  KeyId          TEXT,
                                  ExpiresAt      TEXT,
                                  DeliveredAt    TEXT,
                                  UpdatedAt      TEXT NOT NULL
                              );
                              """);
        }),
        new(10, (conn, tx) =>
        {
            // Step 10 folds three-part parent slots into two-part ones. substr(Slot, 8) drops the
            // seven characters of 'parent:' and the outer substr keeps what follows the next
            // colon: 'parent:p1:dev' gives Rest 'p1:dev', instr finds ':' at 3, the key becomes
            // 'parent:dev'. GROUP BY 1 merges all projects of one role, taking the largest
            // LaneSelected (NULL as 0) and latest UpdatedAt; an existing 'parent:dev' row keeps
            // the larger LaneSelected. SQLite needs a WHERE on an upsert's SELECT to parse ON
            // CONFLICT, hence WHERE true. The DELETE drops three-part rows with their other
            // columns.
            Execute(conn, tx, """
                              INSERT INTO CredentialSlots (Slot, LaneSelected, UpdatedAt)
                                  SELECT 'parent:' || substr(Rest, instr(Rest, ':') + 1), MAX(IFNULL(LaneSelected, 0)), MAX(UpdatedAt)
                                  FROM (SELECT substr(Slot, 8) AS Rest, LaneSelected, UpdatedAt FROM CredentialSlots WHERE Slot LIKE 'parent:%:%')
                                  WHERE true
                                  GROUP BY 1
                                  ON CONFLICT(Slot) DO UPDATE SET
                                      LaneSelected = MAX(IFNULL(LaneSelected, 0), excluded.LaneSelected),
                                      UpdatedAt = excluded.UpdatedAt;
                              DELETE FROM CredentialSlots WHERE Slot LIKE 'parent:%:%';
                              """);
        }),
        new(11, ApplyWorkFolderProjects),
        new(12, (conn, tx) =>
        {
            // SQLite's ALTER TABLE ADD COLUMN fails on a name the table already has, so this step
            // and the many single-column steps after it read table_info first; when the column is
            // already there the step only raises user_version.
            if (!ColumnExists(conn, tx, "CredentialSlots", "RenewUnconfirmedKeyId"))
            {
                // Nullable with no default, so every existing slot reads NULL in this column until
                // a writer sets it.
                Execute(conn, tx,
                    "ALTER TABLE CredentialSlots ADD COLUMN RenewUnconfirmedKeyId TEXT;");
            }
        }),
        new(13, ApplyBuildRequestOrigin),
        new(14, (conn, tx) =>
        {
            // Step 14 orders BuildJobs by QueuedAt descending with Id after it, so a newest-first
            // listing, across all jobs or within one Lane, can be read in index order, with Id
            // settling jobs that share a QueuedAt.
            Execute(conn, tx, """
                              CREATE INDEX IF NOT EXISTS IX_BuildJobs_QueuedAt ON BuildJobs (QueuedAt DESC, Id);
                              CREATE INDEX IF NOT EXISTS IX_BuildJobs_Lane ON BuildJobs (Lane, QueuedAt DESC, Id);
                              """);
        }),
        new(15, ApplyTurnCloseTrace),
        new(16, (conn, tx) =>
        {
            // Step 16 turns a folder's selected scopes into a JSON array column; step 28 later
            // rewrites its contents from Surfaces and CoordinatorMcp.
            if (!ColumnExists(conn, tx, "WorkFolders", "SelectedScopes"))
            {
                // SQLite rejects ADD COLUMN with NOT NULL unless a non-null default is given; '[]'
                // is what every existing work folder receives, an empty JSON array.
                Execute(conn, tx,
                    "ALTER TABLE WorkFolders ADD COLUMN SelectedScopes TEXT NOT NULL DEFAULT '[]';");
            }
        }),
        new(17, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "WorkFolders", "KeyRequestedLifetimeSeconds"))
            {
                // Nullable, so folders that existed before step 17 hold NULL here rather than a
                // lifetime value.
                Execute(conn, tx,
                    "ALTER TABLE WorkFolders ADD COLUMN KeyRequestedLifetimeSeconds INTEGER;");
            }
        }),
        new(18, (conn, tx) =>
        {
            // Step 18: the key (Project, Kind, ItemKey) allows one seen-mark per item, with
            // Project compared without case, so a plain second INSERT for the same item fails
            // instead of adding a row.
            Execute(conn, tx, """
                              CREATE TABLE IF NOT EXISTS PendingSeen (
                                  Project TEXT NOT NULL COLLATE NOCASE,
                                  Kind    TEXT NOT NULL,   -- PendingKinds; okunamayan kaynagin kumesi korunur
                                  ItemKey TEXT NOT NULL,   -- PendingItem.Key
                                  SeenAt  TEXT NOT NULL,
                                  PRIMARY KEY (Project, Kind, ItemKey)
                              );
                              """);
        }),
        new(19, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "BuildJobRequests", "AcceptStage"))
            {
                // Step 19 adds AcceptStage as nullable TEXT to the table step 13 rebuilt; that
                // rebuilt definition does not list it, so it is added here.
                Execute(conn, tx, "ALTER TABLE BuildJobRequests ADD COLUMN AcceptStage TEXT;");
            }
        }),
        new(20, ApplyTurnTimeline),
        new(21, (conn, tx) =>
        {
            // Step 21 rebuilds TurnLedger because SQLite's ALTER TABLE can neither drop NOT NULL
            // from TaskNumber and PhaseNumber nor add a CHECK constraint. IssueRef serves as the
            // marker, so a table that already has it is left as is.
            if (!ColumnExists(conn, tx, "TurnLedger", "IssueRef"))
            {
                // The copy uses explicit column lists, so every listed column must exist in the
                // old table, including ClosedBy and CloseArm from step 15 and the four timeline
                // columns from step 20; this step has to stay after them. Copied rows get NULL in
                // the three issue columns and keep their non-null task and phase, which passes the
                // CHECK's first branch: (TaskNumber 12, PhaseNumber 3, IssueRef NULL) passes,
                // while TaskNumber 12 with IssueRef set is rejected. Dropping the old table drops
                // its indexes, so each is created again by name.
                Execute(conn, tx, """
                    CREATE TABLE TurnLedger_v21 (
                        DispatchId           TEXT    NOT NULL PRIMARY KEY,
                        TurnId               TEXT,
                        SessionName          TEXT    NOT NULL,
                        SessionId            TEXT,
                        Project              TEXT    NOT NULL,
                        TaskNumber           INTEGER,            -- faz bagi; NULL = issue calismasi turu
                        PhaseNumber          INTEGER,
                        Lane                 TEXT    NOT NULL,
                        Target               TEXT    NOT NULL,
                        Intent               TEXT    NOT NULL,
                        WorktreePath         TEXT    NOT NULL,
                        CounterpartAddress   TEXT,
                        CoordinatorAddress   TEXT,
                        CreatedAt            TEXT    NOT NULL,
                        ClosedAt             TEXT,
                        ExecutionProfile     TEXT,
                        Model                TEXT,
                        Effort               TEXT,
                        ProfileSource        TEXT,
                        ProfileEvidence      TEXT,
                        TaskRef              TEXT,
                        CoordinatorSessionId TEXT,
                        BirthOutcome         TEXT    NOT NULL DEFAULT 'pending',
                        BirthNote            TEXT,
                        BirthMeasuredAt      TEXT,
                        UsageStatus          TEXT,
                        UsageNote            TEXT,
                        UsageMeasuredAt      TEXT,
                        Surface              TEXT,
                        ProfileSlot          TEXT,
                        FallbackReason       TEXT,
                        Catalog              TEXT,
                        LaunchMessage        TEXT,
                        ExecutionFailure     TEXT,
                        KeyId                TEXT,
                        BuildJobId           TEXT,
                        ClosedBy             TEXT,
                        CloseArm             TEXT,
                        CloseReason          TEXT,
                        DispatchReviewId     INTEGER,
                        DispatchReviewResult TEXT,
                        DispatchPhaseStatus  TEXT,
                        IssueRef             TEXT,               -- issue bagi: kanonik issue adresi (AIT-I-34); NULL = faz turu
                        IssueWorkOrdinal     INTEGER,            -- calismanin issue icindeki ordinal'i
                        IssueWorkStage       TEXT,               -- intake | acceptance; calisma kaydindan, dispatch aninda
                        CHECK ((TaskNumber IS NOT NULL AND PhaseNumber IS NOT NULL
                                AND IssueRef IS NULL AND IssueWorkOrdinal IS NULL AND IssueWorkStage IS NULL)
                            OR (TaskNumber IS NULL AND PhaseNumber IS NULL
                                AND IssueRef IS NOT NULL AND IssueWorkOrdinal IS NOT NULL AND IssueWorkStage IS NOT NULL))
                    );
                    INSERT INTO TurnLedger_v21
                        (DispatchId, TurnId, SessionName, SessionId, Project, TaskNumber, PhaseNumber, Lane, Target, Intent,
                         WorktreePath, CounterpartAddress, CoordinatorAddress, CreatedAt, ClosedAt,
                         ExecutionProfile, Model, Effort, ProfileSource, ProfileEvidence, TaskRef, CoordinatorSessionId,
                         BirthOutcome, BirthNote, BirthMeasuredAt, UsageStatus, UsageNote, UsageMeasuredAt, Surface,
                         ProfileSlot, FallbackReason, Catalog, LaunchMessage, ExecutionFailure, KeyId, BuildJobId, ClosedBy, CloseArm,
                         CloseReason, DispatchReviewId, DispatchReviewResult, DispatchPhaseStatus)
                    SELECT DispatchId, TurnId, SessionName, SessionId, Project, TaskNumber, PhaseNumber, Lane, Target, Intent,
                         WorktreePath, CounterpartAddress, CoordinatorAddress, CreatedAt, ClosedAt,
                         ExecutionProfile, Model, Effort, ProfileSource, ProfileEvidence, TaskRef, CoordinatorSessionId,
                         BirthOutcome, BirthNote, BirthMeasuredAt, UsageStatus, UsageNote, UsageMeasuredAt, Surface,
                         ProfileSlot, FallbackReason, Catalog, LaunchMessage, ExecutionFailure, KeyId, BuildJobId, ClosedBy, CloseArm,
                         CloseReason, DispatchReviewId, DispatchReviewResult, DispatchPhaseStatus
                    FROM TurnLedger;
                    DROP TABLE TurnLedger;
                    ALTER TABLE TurnLedger_v21 RENAME TO TurnLedger;
                    CREATE INDEX IF NOT EXISTS IX_TurnLedger_TaskPhase ON TurnLedger (TaskNumber, PhaseNumber);
                    CREATE INDEX IF NOT EXISTS IX_TurnLedger_LaneOpen ON TurnLedger (Lane, ClosedAt);
                    CREATE UNIQUE INDEX IF NOT EXISTS UX_TurnLedger_TurnId ON TurnLedger (TurnId) WHERE TurnId IS NOT NULL;
                    CREATE INDEX IF NOT EXISTS IX_TurnLedger_Open ON TurnLedger (ClosedAt, CreatedAt);
                    CREATE INDEX IF NOT EXISTS IX_TurnLedger_Sessions ON TurnLedger (CreatedAt) WHERE SessionId IS NOT NULL;
                    CREATE INDEX IF NOT EXISTS IX_TurnLedger_UsagePending ON TurnLedger (CreatedAt)
                        WHERE ClosedAt IS NOT NULL AND UsageStatus IS NULL;
                    CREATE INDEX IF NOT EXISTS IX_TurnLedger_Project ON TurnLedger (Project, CreatedAt);
                    CREATE INDEX IF NOT EXISTS IX_TurnLedger_IssueOpen ON TurnLedger (Project, IssueRef) WHERE ClosedAt IS NULL;
                    """);
            }
        }),
        new(22, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "ProjectCheckouts", "ExpectedBranch"))
            {
                // Step 22 adds ExpectedBranch as nullable TEXT; every existing checkout reads NULL
                // here.
                Execute(conn, tx, "ALTER TABLE ProjectCheckouts ADD COLUMN ExpectedBranch TEXT;");
            }
        }),
        new(23, (conn, tx) =>
        {
            // Step 23 first adds Lane as nullable TEXT, then widens the permission key to include
            // it.
            if (!ColumnExists(conn, tx, "TurnPermissionRules", "Lane"))
            {
                Execute(conn, tx, "ALTER TABLE TurnPermissionRules ADD COLUMN Lane TEXT;");
            }

            // CREATE INDEX IF NOT EXISTS would skip an index whose name already exists and leave
            // the old three-column key, so the old index is dropped and recreated under the same
            // name. Rows unique on (Rule, Intent, Project) stay unique with Lane added, so the
            // CREATE cannot fail on existing data. Afterwards ('r', 'all', 'p', 'a') and ('r',
            // 'all', 'p', 'b') can coexist, while two rows with a NULL Lane still collide because
            // IFNULL maps it to ''.
            Execute(conn, tx, """
                              DROP INDEX IF EXISTS UX_TurnPermissionRules_Key;
                              CREATE UNIQUE INDEX IF NOT EXISTS UX_TurnPermissionRules_Key
                                  ON TurnPermissionRules (Rule, Intent, IFNULL(Project, ''), IFNULL(Lane, ''));
                              """);
        }),
        new(24, ApplyWorkFolderSurfaceSet),
        new(25, (conn, tx) =>
        {
            // Step 25 adds Role the same way as step 23 added Lane.
            if (!ColumnExists(conn, tx, "TurnPermissionRules", "Role"))
            {
                Execute(conn, tx, "ALTER TABLE TurnPermissionRules ADD COLUMN Role TEXT;");
            }

            // The key becomes Rule, Intent, Project, Role, Lane; as in step 23 a wider key keeps
            // existing rows unique, and a NULL Role collides only with another NULL or ''.
            Execute(conn, tx, """
                              DROP INDEX IF EXISTS UX_TurnPermissionRules_Key;
                              CREATE UNIQUE INDEX IF NOT EXISTS UX_TurnPermissionRules_Key
                                  ON TurnPermissionRules (Rule, Intent, IFNULL(Project, ''), IFNULL(Role, ''), IFNULL(Lane, ''));
                              """);
        }),
        new(26, (conn, tx) =>
        {
            // Step 26: IX_SandboxJobs_KeyStatus lets a lookup by KeyId and Status read only
            // matching rows, and IX_SandboxJobs_FinishedAt keeps rows in FinishedAt order, where
            // SQLite sorts NULL, the unfinished jobs, first.
            Execute(conn, tx, """
            CREATE TABLE IF NOT EXISTS SandboxJobs (
                Id            TEXT NOT NULL PRIMARY KEY,
                Project       TEXT NOT NULL,
                CallerKind    TEXT NOT NULL,   -- lane | work-folder
                CallerAddress TEXT NOT NULL,   -- serit adi | calisma klasoru id'si
                KeyId         TEXT NOT NULL,   -- cagrinin PAT KeyId'si; token YAZILMAZ
                Status        TEXT NOT NULL,   -- queued | running | done
                Record        TEXT NOT NULL,   -- JSON: SandboxJobRecord
                QueuedAt      TEXT NOT NULL,
                FinishedAt    TEXT,            -- NULL = bitmedi
                UpdatedAt     TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_SandboxJobs_KeyStatus ON SandboxJobs (KeyId, Status);
            CREATE INDEX IF NOT EXISTS IX_SandboxJobs_FinishedAt ON SandboxJobs (FinishedAt);
            """);
        }),
        new(27, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "LaneTrees", "KeyExpiresAt"))
            {
                // Step 27 adds KeyExpiresAt as nullable TEXT; existing trees read NULL until a
                // writer records an expiry.
                Execute(conn, tx, "ALTER TABLE LaneTrees ADD COLUMN KeyExpiresAt TEXT;");
            }
        }),
        new(28, (conn, tx) =>
        {
            // Step 28 rebuilds each folder's SelectedScopes from its entries minus the two
            // conductor scopes, the sandbox scope if Surfaces holds 'sandbox', and the coordinate
            // scope if CoordinatorMcp is non-zero; UNION drops duplicates and ORDER BY sorts
            // before json_group_array packs them. Example:
            // '["{project}:a:read","{project}:conductor:coordinate"]' with Surfaces '["sandbox"]'
            // and CoordinatorMcp 0 gives '["{project}:a:read","{project}:conductor:sandbox"]'.
            // With nothing left the result is '[]'. It reads Surfaces from step 24 and
            // SelectedScopes from step 16, so it must run after both.
            Execute(conn, tx, """
            UPDATE WorkFolders SET SelectedScopes = (
                SELECT json_group_array(value) FROM (
                    SELECT value FROM json_each(WorkFolders.SelectedScopes)
                        WHERE value NOT IN ('{project}:conductor:sandbox', '{project}:conductor:coordinate')
                    UNION
                    SELECT '{project}:conductor:sandbox'
                        WHERE EXISTS (SELECT 1 FROM json_each(WorkFolders.Surfaces) WHERE value = 'sandbox')
                    UNION
                    SELECT '{project}:conductor:coordinate' WHERE WorkFolders.CoordinatorMcp <> 0
                    ORDER BY value));
            """);
        }),
        new(29, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "WorkFolders", "KeyMintedAt"))
            {
                // Step 29 adds KeyMintedAt as nullable TEXT; existing folders read NULL.
                Execute(conn, tx, "ALTER TABLE WorkFolders ADD COLUMN KeyMintedAt TEXT;");
            }
        }),
        new(30, ApplyProfileSurfaceSet),
        new(31, (conn, tx) =>
        {
            // Is sonucu okuma damgasi, (JobId, DispatchId) basina satir.
            Execute(conn, tx, """
                              CREATE TABLE IF NOT EXISTS BuildJobReads (
                                  JobId      TEXT NOT NULL,   -- BuildJobs.Id
                                  DispatchId TEXT NOT NULL,   -- TurnLedger.DispatchId
                                  ReadAt     TEXT NOT NULL,
                                  Via        TEXT NOT NULL,   -- read_build_result | request_build
                                  Absence    TEXT,            -- NULL = okuma bu tura atfedildi
                                  PRIMARY KEY (JobId, DispatchId)
                              );
                              """);
        }),
        new(32, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "TurnLedger", "SkillEvidence"))
            {
                // Step 32 adds SkillEvidence as nullable TEXT; turns recorded earlier read NULL.
                Execute(conn, tx, "ALTER TABLE TurnLedger ADD COLUMN SkillEvidence TEXT;");
            }
        }),
        new(33, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "LaneSeats", "Areas"))
            {
                // NOT NULL again needs a default for ADD COLUMN; every existing lane seat gets the
                // empty JSON array '[]' as its Areas.
                Execute(conn, tx, "ALTER TABLE LaneSeats ADD COLUMN Areas TEXT NOT NULL DEFAULT '[]';");
            }
        }),
        new(34, (conn, tx) =>
        {
            // Step 34 adds the names in ConductorDbSchema.TurnAreaStampColumns one by one, each
            // checked on its own, so a table that already has some of them gains only the rest;
            // every added column is nullable TEXT.
            foreach (string column in ConductorDbSchema.TurnAreaStampColumns)
            {
                if (!ColumnExists(conn, tx, "TurnLedger", column))
                {
                    // DDL cannot take identifiers as parameters, so each name is formatted into
                    // the statement; the names come from the ConductorDbSchema list.
                    Execute(conn, tx, $"ALTER TABLE TurnLedger ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(35, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "TurnLedger", "LaneSelection"))
            {
                // Step 35 adds LaneSelection as nullable TEXT; earlier turns read NULL.
                Execute(conn, tx, "ALTER TABLE TurnLedger ADD COLUMN LaneSelection TEXT;");
            }
        }),
        new(36, (conn, tx) =>
        {
            // Acik satirda (RemovedAt NULL) bir faz icin EN FAZLA BIR alan olur.
            Execute(conn, tx, """
                              CREATE TABLE IF NOT EXISTS PhaseAreaChoices (
                                  Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                                  Project        TEXT    NOT NULL COLLATE NOCASE,
                                  TaskNumber     INTEGER NOT NULL,
                                  PhaseNumber    INTEGER NOT NULL,
                                  AreaKey        TEXT    NOT NULL,   -- haritadaki alan anahtari (WorktreeAreaKey)
                                  DispatchId     TEXT    NOT NULL,   -- secimi yazan dispatch
                                  ChosenBy       TEXT,               -- secimi veren koordinatorun donus adresi; ayrik topolojide NULL
                                  ChosenAt       TEXT    NOT NULL,
                                  DefaultOutcome TEXT    NOT NULL,   -- parametre olmasaydi cozumun sonucu: alan anahtari ya da red kodu
                                  RemovedAt      TEXT,
                                  RemovedBy      TEXT
                              );
                              CREATE UNIQUE INDEX IF NOT EXISTS UX_PhaseAreaChoices_Open
                                  ON PhaseAreaChoices (Project, TaskNumber, PhaseNumber) WHERE RemovedAt IS NULL;
                              """);
        }),
        new(37, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "LaneSeats", "Kind"))
            {
                // Step 37: NOT NULL needs the default, and through it every existing seat becomes
                // Kind 'work'.
                Execute(conn, tx,
                    "ALTER TABLE LaneSeats ADD COLUMN Kind TEXT NOT NULL DEFAULT 'work';");
            }
        }),
        new(38, (conn, tx) =>
        {
            // Step 38 keeps one path per (Runner, Shell), both compared without case, so ('x',
            // 'WSL') and ('X', 'wsl') address the same row.
            Execute(conn, tx, """
                              CREATE TABLE IF NOT EXISTS RunnerPaths (
                                  Runner    TEXT NOT NULL COLLATE NOCASE,   -- claude
                                  Shell     TEXT NOT NULL COLLATE NOCASE,   -- wsl | windows
                                  Path      TEXT NOT NULL,
                                  UpdatedAt TEXT NOT NULL,
                                  PRIMARY KEY (Runner, Shell)
                              );
                              """);
        }),
        new(39, (conn, tx) =>
        {
            // Steps 39 to 42 repeat step 34's per-column pattern on DispatchJobs, TurnLedger,
            // BuildJobRequests and StoreMigrations, each with its own ConductorDbSchema list and
            // each absent name added as nullable TEXT.
            foreach (string column in ConductorDbSchema.DispatchJobErrorCodeColumns)
            {
                if (!ColumnExists(conn, tx, "DispatchJobs", column))
                {
                    Execute(conn, tx, $"ALTER TABLE DispatchJobs ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(40, (conn, tx) =>
        {
            // Same pattern on TurnLedger with TurnUsageNoteCodeColumns; names already present are
            // left alone.
            foreach (string column in ConductorDbSchema.TurnUsageNoteCodeColumns)
            {
                if (!ColumnExists(conn, tx, "TurnLedger", column))
                {
                    Execute(conn, tx, $"ALTER TABLE TurnLedger ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(41, (conn, tx) =>
        {
            // Same pattern on BuildJobRequests with BuildRequestAbsenceCodeColumns.
            foreach (string column in ConductorDbSchema.BuildRequestAbsenceCodeColumns)
            {
                if (!ColumnExists(conn, tx, "BuildJobRequests", column))
                {
                    Execute(conn, tx, $"ALTER TABLE BuildJobRequests ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(42, (conn, tx) =>
        {
            // Same pattern on StoreMigrations with StoreMigrationDetailCodeColumns.
            foreach (string column in ConductorDbSchema.StoreMigrationDetailCodeColumns)
            {
                if (!ColumnExists(conn, tx, "StoreMigrations", column))
                {
                    Execute(conn, tx, $"ALTER TABLE StoreMigrations ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(43, (conn, tx) =>
        {
            // Steps 43 and 44 walk (table, column) pairs, so one list can reach several tables. A
            // pair naming a table that does not exist reads as an absent column, because
            // table_info then returns no rows, so the ALTER fails and the whole step rolls back
            // with its user_version.
            foreach ((string table, string column) in ConductorDbSchema.ProbeTextCodeColumns)
            {
                if (!ColumnExists(conn, tx, table, column))
                {
                    Execute(conn, tx, $"ALTER TABLE {table} ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(44, (conn, tx) =>
        {
            // Same pairwise pattern with ProbeSuiteTextCodeColumns.
            foreach ((string table, string column) in ConductorDbSchema.ProbeSuiteTextCodeColumns)
            {
                if (!ColumnExists(conn, tx, table, column))
                {
                    Execute(conn, tx, $"ALTER TABLE {table} ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(45, (conn, tx) =>
        {
            // Step 45: the index (DispatchId, ReadAt, Id) lets a lookup for one dispatch's rows
            // with ReadAt IS NULL walk them in Id order, which AUTOINCREMENT keeps increasing with
            // each insert.
            Execute(conn, tx, """
                              CREATE TABLE IF NOT EXISTS TurnReturnSignals (
                                  Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                                  DispatchId  TEXT NOT NULL,   -- TurnLedger.DispatchId
                                  Kind        TEXT NOT NULL,   -- TurnReturnSignalKind kapali kumesi: finished | blocked
                                  SignaledAt  TEXT NOT NULL,
                                  KeyId       TEXT NOT NULL,   -- sinyali yazan seridin PAT kimligi (TurnKeys.KeyId)
                                  ReadAt      TEXT,            -- NULL = okunmadi
                                  ReadBy      TEXT             -- okundu damgasini yazan cagiranin adresi
                              );
                              CREATE INDEX IF NOT EXISTS IX_TurnReturnSignals_Unread ON TurnReturnSignals (DispatchId, ReadAt, Id);
                              """);
        }),
        new(46, (conn, tx) =>
        {
            // Step 46 adds the ModelDiscoveryReasonColumns names to ModelConfig as nullable TEXT,
            // one check per name.
            foreach (string column in ConductorDbSchema.ModelDiscoveryReasonColumns)
            {
                if (!ColumnExists(conn, tx, "ModelConfig", column))
                {
                    Execute(conn, tx, $"ALTER TABLE ModelConfig ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(47, (conn, tx) =>
        {
            // Step 47 adds CoordinatorHandoffs as nullable TEXT; older turns read NULL.
            if (!ColumnExists(conn, tx, "TurnLedger", "CoordinatorHandoffs"))
            {
                Execute(conn, tx, "ALTER TABLE TurnLedger ADD COLUMN CoordinatorHandoffs TEXT;");
            }
        }),
        new(48, (conn, tx) =>
        {
            // Step 48: the leading expression sorts rows never attempted (LastAttemptAt NULL gives
            // 0) before attempted ones (1), then by LastAttemptAt and EnqueuedAt, so the oldest
            // never-tried row comes first. Only rows still unsent and not dead-lettered are
            // indexed. The condition names DeadLetteredAt, which the baseline CREATE TABLE for
            // TurnSummaryOutbox does not list, so that column has to exist when this runs.
            Execute(conn, tx, "CREATE INDEX IF NOT EXISTS IX_TurnSummaryOutbox_Pending\n" +
                              "    ON TurnSummaryOutbox (LastAttemptAt IS NOT NULL, LastAttemptAt, EnqueuedAt)\n" +
                              "    WHERE SentAt IS NULL AND DeadLetteredAt IS NULL;");
        }),
        new(49, (conn, tx) =>
        {
            // Step 49 backfills RevokedKeys from both places a revocation was recorded. MIN keeps
            // the earliest per key: k1 revoked at t2 in TurnKeys and at t1 in LaneTrees, with t1
            // earlier, gets t1, which holds for text times as long as both use the same ISO-8601
            // form. INSERT OR IGNORE leaves existing rows untouched, and the query reads
            // KeyRevokedAt from step 4 and TurnKeys from step 4.
            Execute(conn, tx, """
                              CREATE TABLE IF NOT EXISTS RevokedKeys (
                                  KeyId     TEXT NOT NULL PRIMARY KEY,
                                  RevokedAt TEXT NOT NULL
                              );
                              INSERT OR IGNORE INTO RevokedKeys (KeyId, RevokedAt)
                                  SELECT KeyId, MIN(RevokedAt) FROM (
                                      SELECT KeyId, RevokedAt FROM TurnKeys WHERE RevokedAt IS NOT NULL
                                      UNION ALL
                                      SELECT KeyId, KeyRevokedAt FROM LaneTrees WHERE KeyId IS NOT NULL AND KeyRevokedAt IS NOT NULL)
                                  GROUP BY KeyId;
                              """);
        }),
        new(50, (conn, tx) =>
        {
            // Step 50 issues the same statement as step 48; with IF NOT EXISTS it creates the
            // index only where it is still absent and otherwise just advances user_version.
            Execute(conn, tx, "CREATE INDEX IF NOT EXISTS IX_TurnSummaryOutbox_Pending\n" +
                              "    ON TurnSummaryOutbox (LastAttemptAt IS NOT NULL, LastAttemptAt, EnqueuedAt)\n" +
                              "    WHERE SentAt IS NULL AND DeadLetteredAt IS NULL;");
        }),
        new(51, (conn, tx) =>
        {
            // Step 51: the key (TaskNumber, ResolutionPhase) allows one row per resolution phase
            // of a task, without Project in it, and the second index serves lookups by the phase
            // being resolved. ConflictedFiles is NOT NULL, so a clean application is stored as an
            // empty string, not NULL.
            Execute(conn, tx, "CREATE TABLE IF NOT EXISTS PhaseResolutions (\n" +
                              "    TaskNumber      INTEGER NOT NULL,\n" +
                              "    ResolutionPhase INTEGER NOT NULL,\n" +
                              "    Project         TEXT NOT NULL,\n" +
                              "    OriginalPhase   INTEGER NOT NULL,\n" +
                              "    OriginalCommit  TEXT NOT NULL,   -- orijinal fazin uygulanan commit'i (tam kimlik)\n" +
                              "    BaseCommit      TEXT NOT NULL,   -- uygulamanin oturdugu main ucu\n" +
                              "    WorktreePath    TEXT NOT NULL,   -- uygulamanin yapildigi serit agaci\n" +
                              "    ConflictedFiles TEXT NOT NULL,   -- satir basina bir yol; bos = cakismasiz uygulandi\n" +
                              "    AppliedAt       TEXT NOT NULL,\n" +
                              "    CarriedCommit   TEXT,            -- NULL = cozum fazi henuz tasinmadi\n" +
                              "    CarriedAt       TEXT,\n" +
                              "    PRIMARY KEY (TaskNumber, ResolutionPhase)\n" +
                              ");\n" +
                              "CREATE INDEX IF NOT EXISTS IX_PhaseResolutions_Original ON PhaseResolutions (TaskNumber, OriginalPhase);");
        }),
        new(52, (conn, tx) =>
        {
            // Step 52 adds SkillExclusionColumns pairs, each checked on its own table.
            foreach ((string table, string column) in ConductorDbSchema.SkillExclusionColumns)
            {
                if (!ColumnExists(conn, tx, table, column))
                {
                    Execute(conn, tx, $"ALTER TABLE {table} ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(53, (conn, tx) =>
        {
            // Step 53: INSERT OR IGNORE skips any ModelKey already present, and ModelKey compares
            // without case, so an existing row under the same key keeps its Candidate and Label.
            // Two seeded rows start as candidates (1) and two do not (0). UpdatedAt uses
            // strftime's ISO-8601 UTC text with milliseconds, the same form as the other seeded
            // timestamps.
            Execute(conn, tx, """
                          CREATE TABLE IF NOT EXISTS LocalModelCandidates (
                              ModelKey  TEXT    NOT NULL PRIMARY KEY COLLATE NOCASE,   -- LM Studio model anahtari
                              Candidate INTEGER NOT NULL,                               -- 1 = content adayi, 0 = aday degil
                              Label     TEXT,                                           -- NULL = etiket yok (katalog anahtari gosterir)
                              UpdatedAt TEXT    NOT NULL
                          );

                          INSERT OR IGNORE INTO LocalModelCandidates (ModelKey, Candidate, Label, UpdatedAt) VALUES
                              ('qwen3-coder-30b-a3b-instruct', 0, 'Qwen3 Coder 30B A3B Instruct (Q4_K_M)', strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
                              ('zai-org/glm-4.7-flash', 0, 'GLM-4.7 Flash', strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
                              ('qwen/qwen3.6-27b', 1, 'Qwen3.6 27B', strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
                              ('mistralai/devstral-small-2-2512', 1, 'Devstral Small 2 2512', strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
                          """);
        }),
        new(54, (conn, tx) =>
        {
            // Step 54 adds CredentialSlotExclusionColumns to CredentialSlots as nullable TEXT.
            foreach (string column in ConductorDbSchema.CredentialSlotExclusionColumns)
            {
                if (!ColumnExists(conn, tx, "CredentialSlots", column))
                {
                    Execute(conn, tx, $"ALTER TABLE CredentialSlots ADD COLUMN {column} TEXT;");
                }
            }
        }),
        new(55, (conn, tx) =>
        {
            // Step 55 first adds GoneAt to PendingSeen as nullable TEXT; existing seen-marks read
            // NULL.
            if (!ColumnExists(conn, tx, "PendingSeen", "GoneAt"))
            {
                Execute(conn, tx, "ALTER TABLE PendingSeen ADD COLUMN GoneAt TEXT;");
            }

            // PendingReads holds one row per item under the same (Project, Kind, ItemKey) key as
            // PendingSeen, Project without case; PendingReadBaselines holds one StartedAt per
            // (Project, Kind), so a second baseline for the same pair needs an update, not an
            // insert.
            Execute(conn, tx,
                "CREATE TABLE IF NOT EXISTS PendingReads (\n" +
                "    Project      TEXT NOT NULL COLLATE NOCASE,\n" +
                "    Kind         TEXT NOT NULL,   -- PendingKinds\n" +
                "    ItemKey      TEXT NOT NULL,   -- PendingItem.Key\n" +
                "    WaitingSince TEXT,            -- kaynagin son okunan bekleme baslangici (ISO-8601 UTC); NULL = tasimiyor\n" +
                "    ReadAt       TEXT,            -- NULL = okunmamis\n" +
                "    GoneAt       TEXT,            -- tutulan turde kaynaktan dustugu an; NULL = kuyrukta\n" +
                "    PRIMARY KEY (Project, Kind, ItemKey)\n" +
                ");\n" +
                "CREATE TABLE IF NOT EXISTS PendingReadBaselines (\n" +
                "    Project   TEXT NOT NULL COLLATE NOCASE,\n" +
                "    Kind      TEXT NOT NULL,\n" +
                "    StartedAt TEXT NOT NULL,\n" +
                "    PRIMARY KEY (Project, Kind)\n" +
                ");");
        }),
        new(56, (conn, tx) =>
        {
            // Step 56: SessionTranscripts keys on the full file path with a secondary index on
            // SessionId, so all files of one session are found without a scan. SessionCostOutbox
            // holds one row per session with a pending index shaped like
            // IX_TurnSummaryOutbox_Pending: never-tried rows first, then by LastAttemptAt and
            // EnqueuedAt. TurnSessionHistory allows each session id once per dispatch and is
            // indexed by SessionId for the reverse lookup.
            Execute(conn, tx,
                "CREATE TABLE IF NOT EXISTS SessionTranscripts (\n" +
                "    Path            TEXT    NOT NULL PRIMARY KEY,   -- dosyanin tam yolu\n" +
                "    SessionId       TEXT    NOT NULL,\n" +
                "    Kind            TEXT    NOT NULL,               -- main | subagent (TurnUsageSource)\n" +
                "    Length          INTEGER NOT NULL,               -- son taramada gorulen dosya boyu\n" +
                "    ModifiedAt      TEXT    NOT NULL,               -- son taramada gorulen degisim ani\n" +
                "    Position        TEXT    NOT NULL,               -- TurnTranscriptPosition (JSON)\n" +
                "    Usage           TEXT    NOT NULL,               -- TurnModelUsage listesi (JSON)\n" +
                "    RecentIds       TEXT    NOT NULL,               -- son sayilan mesaj kimlikleri (JSON)\n" +
                "    Cwd             TEXT,                           -- ilk kaydin cwd'si; NULL = gorulmedi\n" +
                "    FirstActivityAt TEXT,                           -- ilk kaydin zamani; NULL = gorulmedi\n" +
                "    LastActivityAt  TEXT,\n" +
                "    ScannedAt       TEXT    NOT NULL\n" +
                ");\n" +
                "CREATE INDEX IF NOT EXISTS IX_SessionTranscripts_Session ON SessionTranscripts (SessionId);\n" +
                "\n" +
                "CREATE TABLE IF NOT EXISTS SessionCostOutbox (\n" +
                "    SessionId       TEXT    NOT NULL PRIMARY KEY,\n" +
                "    Version         INTEGER NOT NULL,\n" +
                "    EnqueuedAt      TEXT    NOT NULL,\n" +
                "    SentAt          TEXT,               -- NULL = islenmedi (bekliyor)\n" +
                "    SentStatus      TEXT,               -- created | updated | unchanged | withdrawn | excluded | empty\n" +
                "    SentProject     TEXT,               -- son kabul edilen route projesi; NULL = sunucuda satiri yok\n" +
                "    SentTurnsDriven INTEGER,\n" +
                "    Attempts        INTEGER NOT NULL DEFAULT 0,\n" +
                "    LastAttemptAt   TEXT,\n" +
                "    LastError       TEXT,\n" +
                "    Rejections      INTEGER,\n" +
                "    DeadLetteredAt  TEXT\n" +
                ");\n" +
                "CREATE INDEX IF NOT EXISTS IX_SessionCostOutbox_Pending\n" +
                "    ON SessionCostOutbox (LastAttemptAt IS NOT NULL, LastAttemptAt, EnqueuedAt)\n" +
                "    WHERE SentAt IS NULL AND DeadLetteredAt IS NULL;\n" +
                "\n" +
                "CREATE TABLE IF NOT EXISTS TurnSessionHistory (\n" +
                "    DispatchId TEXT NOT NULL,   -- TurnLedger.DispatchId\n" +
                "    SessionId  TEXT NOT NULL,   -- gecisle silinen oturum kimligi\n" +
                "    RecordedAt TEXT NOT NULL,\n" +
                "    PRIMARY KEY (DispatchId, SessionId)\n" +
                ");\n" +
                "CREATE INDEX IF NOT EXISTS IX_TurnSessionHistory_Session ON TurnSessionHistory (SessionId);");
        }),
        new(57, (conn, tx) =>
        {
            // Step 57 adds two nullable INTEGER columns to ProbeRuns; existing runs read NULL in
            // both.
            foreach (string column in new[] { "Repeats", "RequestTimeoutSeconds" })
            {
                if (!ColumnExists(conn, tx, "ProbeRuns", column))
                {
                    Execute(conn, tx, $"ALTER TABLE ProbeRuns ADD COLUMN {column} INTEGER;");
                }
            }
        }),
        new(58, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "SessionTranscripts", "Undated"))
            {
                // Step 58 adds Undated as nullable TEXT before emptying the table.
                Execute(conn, tx, "ALTER TABLE SessionTranscripts ADD COLUMN Undated TEXT;");
            }

            // Every row is removed in the same transaction as the column add, so no transcript row
            // written before this step remains to be read with a NULL Undated.
            Execute(conn, tx, "DELETE FROM SessionTranscripts;");
        }),
        new(59, (conn, tx) =>
        {
            // Step 59: CHECK (Id = 1) with Id as primary key keeps the table at one row at most,
            // so writers replace that row rather than append.
            Execute(conn, tx, "CREATE TABLE IF NOT EXISTS LmStudioCatalogSnapshot (\n" +
                              "    Id        INTEGER NOT NULL PRIMARY KEY CHECK (Id = 1),\n" +
                              "    ModelKeys TEXT    NOT NULL,   -- JSON dizi: LM Studio model anahtarlari\n" +
                              "    ReadAt    TEXT    NOT NULL    -- okumanin zamani (ISO-8601, UTC)\n" +
                              ");");
        }),
        new(60, (conn, tx) =>
        {
            // Step 60 empties SessionTranscripts again as its own numbered step, so a database
            // already at 58 or 59 also loses rows written since; in one run from below 58 both
            // deletes run back to back.
            Execute(conn, tx, "DELETE FROM SessionTranscripts;");
        }),
        new(61, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "SessionCostOutbox", "SentFolders"))
            {
                // Step 61 adds SentFolders as nullable TEXT; existing outbox rows read NULL.
                Execute(conn, tx, "ALTER TABLE SessionCostOutbox ADD COLUMN SentFolders TEXT;");
            }
        }),
        new(62, (conn, tx) =>
        {
            // Step 62 rebuilds ProbeCampaigns because ALTER TABLE cannot drop the NOT NULL that
            // the baseline put on SamplingDeclared; DiskSampling serves as the marker, so a table
            // that already has it is left alone.
            if (!ColumnExists(conn, tx, "ProbeCampaigns", "DiskSampling"))
            {
                // The copy names StatusReasonCode, StatusReasonParams and StatusReasonParts, which
                // the baseline table does not list, so they must exist in the old table when this
                // runs. Copied rows get NULL DiskSampling. Dropping the old table drops
                // IX_ProbeCampaigns_ModelKey, so it is created again after the rename.
                Execute(conn, tx, """
                    CREATE TABLE ProbeCampaigns_v62 (
                        Id                 TEXT NOT NULL PRIMARY KEY,
                        ModelKey           TEXT NOT NULL,
                        CriterionVersion   TEXT NOT NULL,
                        SamplingDeclared   TEXT,            -- operator beyani; NULL = beyan verilmedi
                        Setup              TEXT NOT NULL,
                        Status             TEXT NOT NULL,
                        Steps              TEXT NOT NULL,
                        StatusReason       TEXT,
                        CreatedAt          TEXT NOT NULL,
                        UpdatedAt          TEXT NOT NULL,
                        StatusReasonCode   TEXT,
                        StatusReasonParams TEXT,
                        StatusReasonParts  TEXT,
                        DiskSampling       TEXT             -- JSON: diskteki ornekleme ozeti; NULL = surum 62 oncesi kayit
                    );
                    INSERT INTO ProbeCampaigns_v62
                        (Id, ModelKey, CriterionVersion, SamplingDeclared, Setup, Status, Steps, StatusReason, CreatedAt, UpdatedAt,
                         StatusReasonCode, StatusReasonParams, StatusReasonParts)
                    SELECT Id, ModelKey, CriterionVersion, SamplingDeclared, Setup, Status, Steps, StatusReason, CreatedAt, UpdatedAt,
                         StatusReasonCode, StatusReasonParams, StatusReasonParts
                    FROM ProbeCampaigns;
                    DROP TABLE ProbeCampaigns;
                    ALTER TABLE ProbeCampaigns_v62 RENAME TO ProbeCampaigns;
                    CREATE INDEX IF NOT EXISTS IX_ProbeCampaigns_ModelKey ON ProbeCampaigns (ModelKey);
                    """);
            }
        }),
        new(63, (conn, tx) =>
        {
            // Step 63: ProbeFixtures is keyed by a content hash, so the same content stored twice
            // collides. ProbeScenarioVersions gets an AUTOINCREMENT Seq, never reused, so
            // (ScenarioId, Seq) lists a scenario's versions in insert order.
            // ProbeScenarioVersionFixtures allows one fixture per Kind per version.
            Execute(conn, tx, """
                CREATE TABLE IF NOT EXISTS ProbeFixtures (
                    Id          TEXT    NOT NULL PRIMARY KEY,   -- icerigin SHA-256'si (kucuk harf hex)
                    ScenarioId  TEXT    NOT NULL,
                    Kind        TEXT    NOT NULL,               -- scenario | criteria | codebase
                    BaselineRef TEXT,                           -- codebase: arsivin uretildigi commit
                    FileName    TEXT    NOT NULL,
                    Size        INTEGER NOT NULL,
                    Content     BLOB    NOT NULL,
                    CreatedAt   TEXT    NOT NULL
                );

                CREATE TABLE IF NOT EXISTS ProbeScenarioVersions (
                    Seq        INTEGER PRIMARY KEY AUTOINCREMENT,
                    Id         TEXT    NOT NULL UNIQUE,         -- bilesimin SHA-256'si
                    ScenarioId TEXT    NOT NULL,
                    PackageId  TEXT    NOT NULL,
                    CreatedAt  TEXT    NOT NULL
                );

                CREATE INDEX IF NOT EXISTS IX_ProbeScenarioVersions_Scenario ON ProbeScenarioVersions (ScenarioId, Seq);

                CREATE TABLE IF NOT EXISTS ProbeScenarioVersionFixtures (
                    VersionId TEXT NOT NULL,
                    Kind      TEXT NOT NULL,
                    FixtureId TEXT NOT NULL,
                    PRIMARY KEY (VersionId, Kind)
                );
                """);
        }),
        new(64, (conn, tx) =>
        {
            if (!ColumnExists(conn, tx, "ProbeRuns", "FixtureVersionId"))
            {
                // Step 64 is the last entry, so CurrentVersion is 64; adding a step means
                // appending one with the next number.
                Execute(conn, tx, "ALTER TABLE ProbeRuns ADD COLUMN FixtureVersionId TEXT;");
            }
        })
    ];

    /// <summary>
    /// Adim surumu, tanimiyla birlikte yazilir. Her adim kendi islemi icinde, kendi surum damgasiyla
    /// birlikte uygulanir.
    /// </summary>
    private sealed record SchemaStep(int Version, Action<IDbConnection, IDbTransaction> Apply);
    /// <summary>Bu surumun bildigi en yuksek semanin surumu (= son adim).</summary>
    public static int CurrentVersion => Steps[^1].Version;

    /// <summary>
    /// Step numbers in list order, copied into a new array so callers in the assembly read them
    /// without reaching the list itself.
    /// </summary>
    internal static IReadOnlyList<int> StepVersions =>
        Steps.Select(s => s.Version).ToArray();

    /// <summary>
    /// Supplies the connection for each InitializeTo call and the path shown in DatabasePath and in
    /// the newer-schema message.
    /// </summary>
    private readonly IDbConnectionFactory factory;

    /// <summary>
    /// Stores the factory only; no connection opens until Initialize or InitializeTo runs.
    /// </summary>
    public ConductorDbBootstrapper(IDbConnectionFactory factory)
    {
        this.factory = factory;
    }

    /// <summary>
    /// Passed straight through from the factory; InitializeTo puts the same path into the
    /// data.schema.newer message.
    /// </summary>
    public string DatabasePath => factory.DatabasePath;

    /// <summary>
    /// Runs every step after the database's user_version up to the last one and returns the report
    /// from ProbeRegisterGrainMigration.Run.
    /// </summary>
    public AxisMigrationReport Initialize() => InitializeTo(CurrentVersion);

    /// <summary>
    /// Surumu <paramref name="targetVersion" />'a kadar olan adimlari sirayla uygular.
    /// </summary>
    internal AxisMigrationReport InitializeTo(int targetVersion)
    {
        // One connection serves the whole call: the version read, the WAL switch, every step
        // transaction and the probe migration. The using disposes it on return and on any
        // exception.
        using var conn = this.factory.Create();
        // Read outside any transaction; a new, empty SQLite file reports 0, which puts every step,
        // the baseline first, in range.
        var version = ReadVersion(conn);

        // Sema yukseltmesi ONCESI kapi: bundan yeni surum bu koda acilmaz. targetVersion'a degil,
        // bu build'in bildigi en yuksek surume bakar.
        if (version > CurrentVersion)
        {
            // The check compares with CurrentVersion, not targetVersion, so InitializeTo(10) on a
            // database at 20 does not throw and simply runs no steps, while a database at 65 is
            // refused before its journal mode or any row changes.
            throw new ConductorDataGuardException(
                "data.schema.newer",
                $"Veritabani bu surumden yeni: {factory.DatabasePath} sema surumu {version}, bu surumun bildigi en yuksek " +
                $"surum {CurrentVersion}. Daha yeni bir conductor bu veri dizinini guncellemis; eski surum onu acmaz. " +
                "Yeni surumu calistirin ya da --Conductor:DataDir ile ayri bir veri dizini verin. Acilis hicbir kayda dokunmadan durdu.",
                null);
        }

        // WAL is stored in the database file and stays set after this connection closes. SQLite
        // cannot change the journal mode inside an open transaction, so this runs before the first
        // step transaction, and after the newer-schema check so a refused file keeps its mode.
        using (var walCmd = conn.CreateCommand())
        {
            walCmd.CommandText = "PRAGMA journal_mode=WAL;";
            walCmd.ExecuteNonQuery();
        }

        // Steps are chosen by their numbers, not by position: at user_version 30 with target 64,
        // steps 31 to 64 run in list order; at 64 nothing runs, and a target below the current
        // version selects nothing.
        foreach (var step in Steps.Where(s => s.Version > version && s.Version <= targetVersion))
        {
            // Each step gets its own transaction. If Apply or the version write throws, disposing
            // the uncommitted transaction rolls back that step's changes together with its
            // user_version, while steps already committed stay, so the next run resumes at the
            // failed step.
            using var tx = conn.BeginTransaction();
            step.Apply(conn, tx);
            Execute(conn, tx, $"PRAGMA user_version = {step.Version};");
            tx.Commit();
        }

        // Runs after the last commit, outside any step transaction, and also when no step was
        // applied; its report is the method's result.
        return ProbeRegisterGrainMigration.Run(conn);
    }

    /// <summary>
    /// Veri tabanina yazilan sema surumu (<c>user_version</c>).
    /// </summary>
    public static int ReadVersion(IDbConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Step 1 creates the full starting schema and brings tables that already existed up to it. It
    /// runs only at user_version 0, which covers a new file and any file whose tables exist without
    /// a user_version set. Since CREATE ... IF NOT EXISTS leaves existing tables untouched, the
    /// second case depends on what follows the DDL: column additions, table rebuilds, additions
    /// again if anything was rebuilt, and value renames, all in the step's transaction.
    /// </summary>
    private static void ApplyBaseline(IDbConnection conn, IDbTransaction tx)
    {
        // The two seed INSERTs at the end must stay in this order: the profile insert requires
        // ExecutionProfileDefault to be empty, so inserting the default row first would keep
        // 'deep' from ever being seeded. On a new file both go in; where 'deep' exists without a
        // default row, only the default row is added and points at it; where a default row exists,
        // neither runs. Indexes created here on TurnLedger and BuildJobRequests vanish when steps
        // 13 and 21 drop those tables, so those steps create them again.
        Execute(conn, tx, """
            CREATE TABLE IF NOT EXISTS DispatchJobs (
                Id          TEXT    NOT NULL PRIMARY KEY,
                TaskNumber  INTEGER NOT NULL,
                PhaseNumber INTEGER NOT NULL,
                Status      TEXT    NOT NULL,
                SessionId   TEXT,
                Request     TEXT    NOT NULL,   -- JSON: RunSpecRequest (tier/runner/model/content/resume/fresh/reviewFeedback)
                Steps       TEXT    NOT NULL,   -- JSON: DispatchEvent[] (output + heartbeat HARIC; job store paterni)
                Report      TEXT,               -- JSON: DispatchReport (nullable)
                Error       TEXT,
                Prompt      TEXT,               -- T#814 F1: agent'a gonderilen brief (PromptBuilder ciktisi); NULL = kayit oncesi kosum
                CreatedAt   TEXT    NOT NULL,
                UpdatedAt   TEXT    NOT NULL
            );

            CREATE INDEX IF NOT EXISTS IX_DispatchJobs_TaskPhase ON DispatchJobs (TaskNumber, PhaseNumber);
            CREATE INDEX IF NOT EXISTS IX_DispatchJobs_CreatedAt ON DispatchJobs (CreatedAt);

            -- AIT-755 F5: TUR defteri. Job yolunun defteri (DispatchJobs) vardi, TUR yolunun YOKTU -- kimlik
            -- baskasinin surec listesinden (claude agents --json) ad ve cwd ayristirilarak yeniden INSA
            -- ediliyordu. Bu tablo dispatch aninda ZATEN BILINEN seyi yazar; hicbir alani turetilmez.
            -- Kaynak karar: decision/design/agent-session-relay bolum rev-3-ait755-tur-defteri.
            -- AIT-822 F2: ANAHTAR dispatch kimligidir, roster id'si DEGIL. Satir launch'tan ONCE yazilir ve o anda
            -- roster id'si HENUZ YOKTUR; eski sema onu anahtar aldigi icin satir ancak dogumdan sonra yazilabiliyordu
            -- ve istemci o pencerede birakinca hic yazilmiyordu (sahipsiz tur). Iki kimlik ayni satirda durur.
            CREATE TABLE IF NOT EXISTS TurnLedger (
                DispatchId         TEXT    NOT NULL PRIMARY KEY,  -- AIT-822 F2: conductor'in launch'tan ONCE mint ettigi kimlik
                TurnId             TEXT,                          -- roster kisa id'si; dogum damgasiyla yazilir, NULL = henuz dogmadi
                SessionName        TEXT    NOT NULL,
                SessionId          TEXT,
                Project            TEXT    NOT NULL,
                TaskNumber         INTEGER NOT NULL,
                PhaseNumber        INTEGER NOT NULL,
                Lane               TEXT    NOT NULL,   -- dispatch parametresi; cwd'den AYRISTIRILMAZ
                Target             TEXT    NOT NULL,   -- wsl | windows; hangi peer defterinde dogdugu
                Intent             TEXT    NOT NULL,
                WorktreePath       TEXT    NOT NULL,
                CounterpartAddress TEXT,               -- muhatap serit adresi (serit<->serit); conductor bilir
                CoordinatorAddress TEXT,               -- disaridan gelir; TAZE SAYILAMAZ (olculdu: makine restart'inda degisir)
                CreatedAt          TEXT    NOT NULL,
                ClosedAt           TEXT,               -- NULL = defterde acik; CANLILIK IDDIASI DEGIL (o roster'in isi)
                ExecutionProfile   TEXT,               -- AIT-780 F2: istenen profil (istek, uygulama kaniti DEGIL)
                Model              TEXT,               -- --model ile verilen deger; NULL = bayrak yok
                Effort             TEXT,               -- --effort ile verilen deger; NULL = bayrak yok
                ProfileSource      TEXT,               -- profilin cozuldugu basamak (K2)
                ProfileEvidence    TEXT,               -- AIT-781 F1: uygulama kaniti (K5.3) JSON dizisi; NULL = olculecek istek yok / eski kayit
                TaskRef            TEXT,               -- AIT-781 F1: dispatch aninda cozulen task referansi; NULL = eski kayit (numaradan TURETILMEZ)
                CoordinatorSessionId TEXT,             -- AIT-787 F2: koordinatorun roster sessionId'si (KALICI kimlik); SERIT SessionId'si DEGIL; NULL = cozulemedi / adressiz / eski kayit
                BirthOutcome       TEXT    NOT NULL DEFAULT 'pending',  -- AIT-822 F2: dogum gozlemi (pending|born|born-idle|not-confirmed|ambiguous|launch-failed); 'yazildi' ile 'dogdu' AYRI olgudur
                BirthNote          TEXT,              -- AIT-822 F2: gozlemin insan-okur gerekcesi; NULL = gozlem kosmadi
                BirthMeasuredAt    TEXT,              -- AIT-822 F2: gozlemin bittigi an; NULL = kosmadi ya da AIT-822 oncesi kayit (an kaydedilmemisti)
                UsageStatus        TEXT,              -- AIT-832 F2: measured | partial | unmeasured; NULL = olcum HIC kosmadi (backfill adayi)
                UsageNote          TEXT,              -- AIT-832 F2: olcumun insan-okur gerekcesi; unmeasured'da NEDEN
                UsageMeasuredAt    TEXT,              -- AIT-832 F2: olcumun alindigi an
                Surface            TEXT,              -- AIT-858 F4: turun istedigi yuzey (none|mcp|sandbox); NULL = kolondan once yazilmis tur
                ProfileSlot        TEXT,              -- AIT-891 F2: turun basladigi slot (primary|fallback); NULL = kolondan once yazilmis tur
                FallbackReason     TEXT,              -- AIT-891 F2: fallback'in sebebi (primary tanimi + yurutulemedigi olcum); NULL = primary ile basladi
                Catalog            TEXT,              -- AIT-891 F6: istenen slotun katalogu (claude-code|local); NULL = kolondan once yazilmis tur
                LaunchMessage      TEXT,              -- AIT-891 F6: son launch'in tur mesaji; tur ortasi fallback'i buna fallback slotunu ekler
                ExecutionFailure   TEXT,              -- AIT-891 F6: gecis yapilamayan tur ortasi yurutme hatasinin kodlu kaydi (yaz-bir-kez)
                KeyId              TEXT,              -- AIT-903 F1: seridin child PAT KeyId'si, dispatch aninda LaneKeys'ten devralinir; NULL = serit kaydi yok / eski tur
                BuildJobId         TEXT               -- AIT-903 F1: dogrulama turunun kanit isi (BuildJobs.Id); NULL = is baslamadi / do turu / eski tur
            );

            -- AIT-903 F1: SERIT kaydi -- calisma agacinin son prepare'inde mint edilen child PAT KeyId'si. Prepare
            -- her kosumda yeni PAT mint edip agacin dosyalarina yazar; tazelemesiz tur ayni PAT'le kosar ve KeyId'yi
            -- buradan devralir. Anahtar normalize edilmis agac yoludur (TurnWorktreeKey), serit ADI degil.
            CREATE TABLE IF NOT EXISTS LaneKeys (
                WorktreeKey  TEXT NOT NULL PRIMARY KEY,
                WorktreePath TEXT NOT NULL,
                KeyId        TEXT,               -- NULL = son prepare mint ETMEDI (pat-parents kaydi yok)
                RecordedAt   TEXT NOT NULL
            );

            -- AIT-903 F1: tur ozeti OUTBOX'i (agent-ops api/turn-summaries). Satir kapanmis turun gonderim borcudur;
            -- kapali satira her defter yazimi (kapanis, kullanim, dogum damgasi) Version'i artirip SentAt'i bosaltir.
            -- Gonderilen govde gonderim aninda defterden kurulur; isaret yalniz okunan Version hala gecerliyse vurulur.
            CREATE TABLE IF NOT EXISTS TurnSummaryOutbox (
                DispatchId    TEXT    NOT NULL PRIMARY KEY,  -- TurnLedger.DispatchId
                Version       INTEGER NOT NULL,
                EnqueuedAt    TEXT    NOT NULL,
                SentAt        TEXT,               -- NULL = gonderilmedi (bekliyor)
                SentStatus    TEXT,               -- sunucu yaniti: created | updated | unchanged
                Attempts      INTEGER NOT NULL DEFAULT 0,
                LastAttemptAt TEXT,
                LastError     TEXT                -- son basarisiz denemenin nedeni; basarili gonderimde temizlenir
            );

            -- AIT-832 F2: tur KULLANIMI, (tur, kaynak, model) basina satir. Tur icinde birden fazla model ve kaynak
            -- (ana oturum + alt-ajanlar) olabilir; TurnLedger kolonu bunu tasiyamazdi. Token kolonlari NULL = kaynakta
            -- o alan HIC gorulmedi (0 DEGIL). Olculemeyen turun satiri YOKTUR -- durum TurnLedger.UsageStatus'ta.
            -- Kaynak: artifact/analysis/ait-832-tur-transcript-kullanim-olcumu (depolama onerisi).
            CREATE TABLE IF NOT EXISTS TurnUsage (
                DispatchId   TEXT    NOT NULL,   -- TurnLedger.DispatchId
                Source       TEXT    NOT NULL,   -- main | subagent
                Model        TEXT    NOT NULL,   -- transcript message.model AYNEN
                InputTokens  INTEGER,
                OutputTokens INTEGER,
                CacheWrite1h INTEGER,            -- usage.cache_creation.ephemeral_1h_input_tokens
                CacheWrite5m INTEGER,            -- usage.cache_creation.ephemeral_5m_input_tokens
                CacheRead    INTEGER,
                MessageCount INTEGER NOT NULL,   -- tekil message.id sayisi
                PRIMARY KEY (DispatchId, Source, Model)
            );

            CREATE INDEX IF NOT EXISTS IX_TurnLedger_TaskPhase ON TurnLedger (TaskNumber, PhaseNumber);
            CREATE INDEX IF NOT EXISTS IX_TurnLedger_LaneOpen ON TurnLedger (Lane, ClosedAt);
            -- AIT-822 F2: roster id'si artik anahtar degil ama hala TEKTIR -- iki satirin ayni dogan oturuma
            -- baglanmasi bir defter kusurudur ve sessiz kalmamalidir. Kismi index: dogmamis satirlar (NULL) serbest.
            CREATE UNIQUE INDEX IF NOT EXISTS UX_TurnLedger_TurnId ON TurnLedger (TurnId) WHERE TurnId IS NOT NULL;

            -- AIT-745 F2: build servisi is defteri. Satir (task, faz, commit) adresli; kaydin tamami Record JSON
            -- (BuildJobRecord: adimlar, sayilar, lock hash'leri, sinif, karsilastirma). Kaynak karar:
            -- decision/design/kanit-isi-build-servisi-ve-serit-mcp (K2, K5, K8).
            CREATE TABLE IF NOT EXISTS BuildJobs (
                Id          TEXT    NOT NULL PRIMARY KEY,
                Project     TEXT    NOT NULL,
                App         TEXT    NOT NULL,
                TaskNumber  INTEGER NOT NULL,
                PhaseNumber INTEGER NOT NULL,
                TreeKind    TEXT    NOT NULL,   -- lane | verify | checkout (AIT-745 F6: kabul kapisi)
                TreePath    TEXT    NOT NULL,
                "Commit"    TEXT,               -- dogrulamada istenen sha; seritte kosum anindaki HEAD (NULL = henuz okunmadi)
                Status      TEXT    NOT NULL,   -- queued | running | done
                Record      TEXT    NOT NULL,   -- JSON: BuildJobRecord
                QueuedAt    TEXT    NOT NULL,
                UpdatedAt   TEXT    NOT NULL,
                DispatchId  TEXT,               -- AIT-905 F2: isi isteyen tur (TurnLedger.DispatchId); NULL = atfedilemedi (sebep Record'da) / eski is
                MeasurementKey TEXT             -- AIT-905 F3: olcum kimligi anahtari (agac + plan + platform); NULL = kimlik yok (sebep Record'da) / eski is
            );

            CREATE INDEX IF NOT EXISTS IX_BuildJobs_Address ON BuildJobs (TaskNumber, PhaseNumber, "Commit");

            -- AIT-905 F3: paylasilan olcumu isteyen turlar. Is kaydi (Record) kosan isin elindedir ve her gecis onu
            -- yeniden yazar; paylasan istegin turu oraya eklenseydi kosumun son yazimi onu silerdi. Isi ACAN turun
            -- kimligi BuildJobs.DispatchId'dedir; bu tablo yalniz sonradan baglanan/paylasan istekleri tutar.
            CREATE TABLE IF NOT EXISTS BuildJobRequests (
                JobId       TEXT NOT NULL,
                DispatchId  TEXT NOT NULL,
                RequestedAt TEXT NOT NULL,
                PRIMARY KEY (JobId, DispatchId)
            );

            CREATE INDEX IF NOT EXISTS IX_BuildJobRequests_Dispatch ON BuildJobRequests (DispatchId);

            -- AIT-905 F5: kabul olcumunun kaydi -- uc ayak (uretici P, taban T, sonuc M) ve araya giren is. Ayaklar olcum
            -- kimligiyle paylasilir; paylasilan is baska istegin kaydini tasidigi icin bag is satirinda degil burada durur.
            -- Kaydin tamami Record JSON (BuildAcceptRecord); (task, faz) basina en yenisi okunur.
            CREATE TABLE IF NOT EXISTS BuildAcceptMeasurements (
                Id          TEXT    NOT NULL PRIMARY KEY,
                Project     TEXT    NOT NULL,
                TaskNumber  INTEGER NOT NULL,
                PhaseNumber INTEGER NOT NULL,
                Record      TEXT    NOT NULL,   -- JSON: BuildAcceptRecord
                CreatedAt   TEXT    NOT NULL
            );

            CREATE INDEX IF NOT EXISTS IX_BuildAcceptMeasurements_TaskPhase ON BuildAcceptMeasurements (TaskNumber, PhaseNumber);

            CREATE TABLE IF NOT EXISTS DispatchThreads (
                Key         TEXT    NOT NULL PRIMARY KEY,
                TaskNumber  INTEGER NOT NULL,
                PhaseNumber INTEGER NOT NULL,
                Turns       TEXT    NOT NULL,   -- JSON: DispatchTurn[]
                Messages    TEXT    NOT NULL,   -- JSON: DispatchThreadMessage[]
                Pending     TEXT               -- T#808 F2: JSON PendingQuestion; NULL = bekleyen soru yok
            );

            CREATE TABLE IF NOT EXISTS DispatchJobOutput (
                JobId       TEXT    NOT NULL,
                LineIndex   INTEGER NOT NULL,
                Line        TEXT    NOT NULL,
                At          TEXT    NOT NULL,
                PRIMARY KEY (JobId, LineIndex)
            );

            -- T#803 Faz 3: operator-yerel app->path map (AppPathsFile portu). Duz key-value; Key case-insensitive
            -- (COLLATE NOCASE, AppPathResolver OrdinalIgnoreCase ile ayni). Yazim key bazinda UPSERT, oku-birlestir-yaz
            -- tek transaction (AIT-950 F1; tam-overwrite es zamanli eklemeyi silebiliyordu).
            CREATE TABLE IF NOT EXISTS AppPaths (
                Key  TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,   -- "{project}-{app}[-{module}]"
                Path TEXT NOT NULL
            );

            -- T#803 Faz 3: operator-curated model config (ModelConfigStore portu). Grain = runner (whole-set by-runner
            -- erisim: Get/UpdateCuration/MergeDiscovered hepsi tum runner config'ini okur/yeniden yazar -> per-model
            -- satir DEGIL). Faz 2 DispatchThreads paterni: scalar metadata -> kolon, koleksiyon (Models) -> JSON kolon.
            CREATE TABLE IF NOT EXISTS ModelConfig (
                Runner          TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,  -- cursor | claude-code
                Models          TEXT NOT NULL,   -- JSON: ModelEntry[] (curation Enabled/Order + discovery-turevi alanlar)
                UpdatedAt       TEXT,            -- ISO-8601 (nullable)
                LastDiscoveryAt TEXT,            -- ISO-8601 (nullable)
                DiscoveryStatus TEXT             -- success | failed | not-configured (nullable)
            );

            -- T#849 F2: aday olcum kosum kaydi (K12 provenance) + canli register matrisi (K5 katman 2).
            CREATE TABLE IF NOT EXISTS ProbeRuns (
                Id                  TEXT NOT NULL PRIMARY KEY,
                ModelKey            TEXT NOT NULL,
                Status              TEXT NOT NULL,   -- queued | running | completed | failed | cancelled
                PlanType            TEXT NOT NULL,   -- new_candidate | env_verify | custom_axes | screen
                Axes                TEXT NOT NULL,   -- JSON: string[]
                RepoRoot            TEXT,
                BaseUrl             TEXT,
                OutcomeSummary      TEXT,            -- JSON: orchestrator ozeti (Faz 4)
                InputProvenance     TEXT,            -- JSON: K12
                EffectiveLoadConfig TEXT,            -- JSON: loaded_instances[].config
                DiskLoadConfig      TEXT,            -- JSON: LoadConfigProbe snapshot
                AxisResults         TEXT,            -- JSON: AxisRunResult[]
                Warnings            TEXT,            -- JSON: string[]
                EvidencePaths       TEXT,            -- JSON: { axis: path }
                -- T#869 F2 (debt D13): reasoning istek-basi konfigurasyon. YALNIZ D armi -- karar
                -- decision/design/reasoning-tasima-ve-provenans K4: E-CLI yol kapisi URETIM yolunu
                -- olcer, istegi ezmek olculen seyi uretimde olmayan bir sey yapardi.
                Reasoning           TEXT,            -- none|minimal|low|medium|high|xhigh (nullable = senaryo varsayilani)
                -- AIT-677 F4: A ekseninin teslim topolojisi (istek-basi). YALNIZ A armi -- reasoning
                -- ile ayni gerekce: uretim dispatcher'i kosulsuz SO kosar, diger kollarda topoloji
                -- kolun TANIMI geregi sabittir ve istekle ezmek olculen seyi degistirirdi.
                -- AIT-866 F3: A ekseni emekli; kolon TARIHSEL kayitlar icin durur, yeni kosum yazmaz.
                DispatchTopology    TEXT,            -- text|so (nullable = kolun varsayilani)
                -- AIT-658 F1: review CLI kolunun KURULUM parametreleri. Bu kolda kurulum olcumun bir
                -- parcasidir (deklare pencere ve cikti rezervi kompaksiyonu, dolayisiyla notlanabilirligi
                -- dogrudan etkiler) -- kayitta gorunmezse iki kosumun neden farkli sonuc verdigi
                -- cevaplanamaz. NULL mesrudur ve "verilmedi" demektir; varsayilan UYDURULMAZ.
                ContextLength       INTEGER,         -- yukleme penceresi (null = kayitli config uygulanir)
                DeclaredContext     INTEGER,         -- CLAUDE_CODE_MAX_CONTEXT_TOKENS
                MaxOutput           INTEGER,         -- CLAUDE_CODE_MAX_OUTPUT_TOKENS
                SamplingDeclared    TEXT,            -- operator beyani (kanit derecesi: beyan)
                Cases               TEXT,            -- JSON: string[] vaka alt-kumesi (null = tam set)
                -- AIT-696 F1: kosum TURU -- axis | driveability | ceiling (ProbeRunKinds, KAPALI sozluk).
                -- Ekran kosumlari (R-1 surulebilirlik, R0b kapasite tavani) AYNI gecmiste yasar ama eksen
                -- kosumu DEGILDIR: hucre uretmez, eksen kimligi tasimaz, turetme yuzeyine girmez. Ayri
                -- tablo operatorun istedigi tek gecmisi ikiye bolerdi (sozlesme
                -- artifact/spec/ladder-ekran-kosum-sozlesmesi § 4).
                --
                -- NULL okumasi 'axis'e cozulur ve bu bir varsayilan UYDURMA DEGILDIR (emsal kolonlardan
                -- ayrilan nokta): bu kolondan onceki her satir eksen kosumudur, cunku ProbeRuns'a yazan
                -- iki yol (ProbeRunEndpoints.PostCreate, ProbeCampaignRunner) yalniz eksen kosumu acar ve
                -- ekran yuzeyi o zaman HIC yoktu. Deger bilinmiyor degil, mekanizmadan CIKARILABILIR.
                Kind                TEXT,            -- axis | driveability | ceiling (NULL = axis)
                -- AIT-696 F4: R0b aramasinin ust siniri. KAPI DEGIL, arama siniri -- uc kapi
                -- dondurulmus kalir. NULL = ekranin varsayilani. Yalniz ceiling turunde dolar.
                SearchTop           INTEGER,
                -- AIT-699 F3: KV supurmesinin iki kolunu birbirine baglayan kimlik. NULL = kosum bir
                -- supurmenin parcasi DEGIL (tekil tavan kosumu) -- "supurme basarisiz" DEMEZ.
                --
                -- Neden ayri tablo degil: supurme YENI bir kosum turu uretmez (karar
                -- tasinabilir-kurulum-recetesi K4). Kollarin ikisi de kind=ceiling'dir ve tavan
                -- okuyucusu onlari normal tavan kaydi olarak gormeye DEVAM ETMELIDIR; ayri tablo hem o
                -- okumayi bolerdi hem operatorun tek gecmisini (sozlesme § 4).
                SweepId             TEXT,
                Error               TEXT,
                CreatedAt           TEXT NOT NULL,
                UpdatedAt           TEXT NOT NULL,
                CompletedAt         TEXT
            );

            CREATE INDEX IF NOT EXISTS IX_ProbeRuns_ModelKey ON ProbeRuns (ModelKey);
            CREATE INDEX IF NOT EXISTS IX_ProbeRuns_CreatedAt ON ProbeRuns (CreatedAt);

            CREATE TABLE IF NOT EXISTS ProbeRegister (
                ModelKey        TEXT NOT NULL,
                Axis            TEXT NOT NULL,       -- A | B | C | D | E-ham-API | E-CLI
                Topology        TEXT NOT NULL DEFAULT 'unknown',   -- text | fc | so | cli-curate | unknown
                -- AIT-537: kapali kume ProbeReasoningModes'ta. Onceki yorum (native:off | compat:none |
                -- unknown) hicbir yazim yolunun uretmedigi bir uculu sayiyordu -- sema yorumu da
                -- ayrismisti. Gecerli formlar: unknown | compat:default | compat:{effort} | native:{mode}
                Reasoning       TEXT NOT NULL DEFAULT 'unknown',
                ResultClass     TEXT,
                ScoreText       TEXT,
                EvidenceRef     TEXT,
                KorNoktaKatkisi TEXT,
                Source          TEXT NOT NULL DEFAULT 'orchestrator',
                -- AIT-574: hucreyi ureten kosumun KONFIGURASYON IZI. Onceden hucre, kendisini ureten
                -- kosumun niteliklerini tasimiyordu -- EvidenceRef kanit DOSYASINI gosterir, konfigurasyonu
                -- DEGIL. Iz olmadan "bu pin hangi konfigurasyonla olculdu" sorusu cevapsizdi ve rol
                -- turetmesi (saf fonksiyon, yalniz bu satirlari gorur) onu SORAMIYORDU bile.
                -- NULL mesrudur ve "izsiz uretildi" demektir; geriye donuk deger UYDURULMAZ.
                DiskConfigHash  TEXT,
                -- AIT-587 (debt D32): hucrenin dayandigi BAGIMSIZ kume sayisi ve kaynak kume etiketleri.
                -- Uzlastirma yapiliyordu ama sonucu buraya ulasmiyordu; okuyan taraf K6-E uyumunu
                -- dogrulayamiyor, iki-kume hucresi ile tek-kume hucresi ayirt edilemiyordu.
                -- 1 MESRU bir degerdir (orchestrator kosum yolu tanimi geregi tek kumedir); NULL yalniz
                -- mekanizmadan ONCEKI satirlar icindir ve "kume sayisi bilinmiyor" demektir.
                SetCount        INTEGER,
                SourceRunSets   TEXT,
                -- AIT-683 (debt D6): sinifin insan-okunur GEREKCESI. OLCULDU en az yedi sebepten gelebilir
                -- (esik tanimsiz, kosullu band, tek kume, sinif ayrismasi, konfig ayrismasi, alarm tavani,
                -- disiplin bandi) ve rol turetmesi hangisi oldugunu bu kolon olmadan SORAMAZ. Deger
                -- uretilen yerden TASINIR (DerivedCell.Detail); NULL "gerekcesiz uretildi" demektir,
                -- geriye donuk deger UYDURULMAZ.
                Detail          TEXT,
                UpdatedAt       TEXT NOT NULL,
                -- T#859 F2: grain (ModelKey, Axis) -> (ModelKey, Axis, Topology, Reasoning). Cerceve K1:
                -- olcum birimi model DEGIL model x topoloji x reasoning. Anahtar kolonlari NOT NULL --
                -- SQLite NULL'li anahtarda satirlari esit SAYMAZ ve sessizce duplicate uretirdi.
                PRIMARY KEY (ModelKey, Axis, Topology, Reasoning)
            );

            CREATE INDEX IF NOT EXISTS IX_ProbeRegister_ModelKey ON ProbeRegister (ModelKey);

            -- AIT-658 F4: adim (vaka/tuzak) duzeyi sonuclar. OZET grain DB'ye girer, HAM kayit diskte
            -- kalir (kanit ikiligi K13) -- stdout, worktree durumu ve tam beklentiler kume dizininde.
            --
            -- SAHIP KUMEDIR, kosum kaydi DEGIL: elle kosulmus kumelerin (karar-b-*, ait648-*) ProbeRuns
            -- satiri YOKTUR ama adimlari vardir ve ice alinabilmelidir. RunId bu yuzden nullable --
            -- REST kosumlarinda dolar, elle kumelerde bos kalir ve bu bir eksiklik DEGIL, kumenin
            -- gercegidir.
            CREATE TABLE IF NOT EXISTS ProbeRunSteps (
                SetLabel     TEXT NOT NULL,   -- kume dizin adi (run-{id} veya karar-b-q38-c1)
                Axis         TEXT NOT NULL,   -- kanonik eksen kimligi
                StepId       TEXT NOT NULL,   -- vaka adi veya tuzak id
                Repeat       INTEGER NOT NULL DEFAULT 1,
                RunId        TEXT,            -- ProbeRuns.Id; elle kumelerde NULL
                Expected     TEXT,            -- review'da vakaya gore degisir, yol'da tek tip
                Got          TEXT,
                Outcome      TEXT,            -- notlayicinin SINIFI; Got'tan turetilemez
                Reason       TEXT,
                Seconds      REAL,
                EvidencePath TEXT,            -- kume kokune GORELI alt yol
                ImportedAt   TEXT NOT NULL,
                PRIMARY KEY (SetLabel, Axis, StepId, Repeat)
            );

            CREATE INDEX IF NOT EXISTS IX_ProbeRunSteps_RunId ON ProbeRunSteps (RunId);

            -- AIT-658 F5: aday sertifika kampanyasi -- ORKESTRASYON kaydi, ikinci bir olcum yolu DEGIL
            -- (karar K1). Adimlar ProbeRuns satirlarina baglanir; kampanya silinse bile olcum durur.
            --
            -- CriterionVersion ve SamplingDeclared ACILISTA damgalanir ve DEGISMEZ (K7): kosum ortasinda
            -- kriter degisirse kampanya gecersizdir, sessizce yeni cetvele gecmez.
            CREATE TABLE IF NOT EXISTS ProbeCampaigns (
                Id               TEXT NOT NULL PRIMARY KEY,
                ModelKey         TEXT NOT NULL,
                CriterionVersion TEXT NOT NULL,
                SamplingDeclared TEXT NOT NULL,
                Setup            TEXT NOT NULL,   -- JSON: ctx / deklare pencere / cikti rezervi / repo koku
                Status           TEXT NOT NULL,   -- running|awaiting-operator|awaiting-publish|published|stopped|interrupted|failed
                Steps            TEXT NOT NULL,   -- JSON: CampaignStep[]
                StatusReason     TEXT,            -- durum tek basina SEBEP tasimaz; bekleme/durma gerekcesi
                CreatedAt        TEXT NOT NULL,
                UpdatedAt        TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS IX_ProbeCampaigns_ModelKey ON ProbeCampaigns (ModelKey);

            -- AIT-670 F11: OLCUM ZARFI profili -- grain (ModelKey, Arm). Karar
            -- decision/design/olcum-zarfi-model-kol-cifti K2: zarf model basina DEGIL, model x KOL
            -- basina konfigurasyondur (olculdu: q38 review kolunu 65536 ile gecti, kod kolu AYNI
            -- ucluyle thrash verdi ve 131072 gerektirdi).
            --
            -- ModelConfig'e kolon EKLENMEDI, bilincli: orasi DISPATCH kuratorlugudur ve grain'i
            -- runner'dir. Iki farkli grain'i tek satirda tasimak, hangi alanin hangi soruya ait
            -- oldugunu zamanla okunamaz kilardi.
            --
            -- Source ZORUNLU (karar K3): olculmus deger ile operatorun elle yazdigi deger ayni
            -- agirlikta okunamaz. measured -> MeasuredByRunId + EvidenceRef (kalici, runbook R7);
            -- declared -> Note. Kapilar EnvelopeProfilePolicy'de, yazim aninda kosar.
            CREATE TABLE IF NOT EXISTS ProbeEnvelopeProfiles (
                ModelKey        TEXT NOT NULL,
                Arm             TEXT NOT NULL COLLATE NOCASE,   -- review|code|path|dispatch (CampaignArms.All; dispatch emekli, tarihsel)
                ContextLength   INTEGER,        -- NULL = bu boyut icin beyan YOK ("zarf yok" DEGIL)
                DeclaredContext INTEGER,
                MaxOutput       INTEGER,
                Source          TEXT NOT NULL,  -- measured | declared (kanit derecesi)
                MeasuredByRunId TEXT,           -- measured icin zorunlu: hangi kanarya olctu
                EvidenceRef     TEXT,           -- measured icin zorunlu: record/evidence/... (volatile OLAMAZ)
                Note            TEXT,           -- declared icin zorunlu: operator gerekcesi
                UpdatedAt       TEXT NOT NULL,
                PRIMARY KEY (ModelKey, Arm)
            );

            -- AIT-780 F3: calistirma profili (decision/design/conductor-execution-profile K1/K2). Katman kolonu
            -- YOK (K0): katman katalogdan turer. Adlar arasi baglar FK degil yazim kapisidir
            -- (ExecutionProfileService): red kodu tasimayan bir FK ihlali K4'un "sessiz dusme yok" ilkesini
            -- karsilamazdi.
            CREATE TABLE IF NOT EXISTS ExecutionProfiles (
                Name      TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
                Catalog   TEXT NOT NULL,   -- claude-code | cursor | local
                ModelId   TEXT NOT NULL,   -- katalogun kurasyon kaydinda acik olmali (baglam eki haric)
                Effort    TEXT,            -- low|medium|high|xhigh|max; NULL = bayrak verilmez
                UpdatedAt TEXT NOT NULL,
                Surface   TEXT,            -- AIT-858 F4: none | mcp | sandbox; NULL = mcp (kolondan once yazilmis kayit)
                -- AIT-891 F2: ustteki duz kolonlar PRIMARY slotudur; fallback slotu asagidaki dort kolonda. Dordu NULL =
                -- fallback yok (kolonlardan once yazilmis her kayit bu haldedir: gecis veri kopyalamaz).
                FallbackCatalog TEXT,
                FallbackModelId TEXT,
                FallbackEffort  TEXT,
                FallbackSurface TEXT      -- NULL = mcp (fallback varsa)
            );

            -- K2 basamak 2. Eksen = '*' veya virgulle ayrilmis kume. SortOrder esitlik bozar (kucuk kazanir).
            CREATE TABLE IF NOT EXISTS ExecutionProfileRules (
                Id        INTEGER PRIMARY KEY AUTOINCREMENT,   -- kaynak raporundaki kural numarasi (policy:<Id>)
                SortOrder INTEGER NOT NULL,
                Intent    TEXT NOT NULL DEFAULT '*',
                WorkType  TEXT NOT NULL DEFAULT '*',
                Scope     TEXT NOT NULL DEFAULT '*',
                Stack     TEXT NOT NULL DEFAULT '*',
                Profile   TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            );

            -- K2.1: faz override'i. Ev conductor deposu; agent-ops'a alan eklenmez. Yalniz do turu okur.
            CREATE TABLE IF NOT EXISTS PhaseProfileOverrides (
                Project     TEXT    NOT NULL COLLATE NOCASE,
                TaskNumber  INTEGER NOT NULL,
                PhaseNumber INTEGER NOT NULL,
                Profile     TEXT    NOT NULL,
                UpdatedAt   TEXT    NOT NULL,
                PRIMARY KEY (Project, TaskNumber, PhaseNumber)
            );

            -- K2.2: global varsayilan -- tek satir (Id = 1), silinemez, yalniz degistirilir.
            CREATE TABLE IF NOT EXISTS ExecutionProfileDefault (
                Id        INTEGER NOT NULL PRIMARY KEY CHECK (Id = 1),
                Profile   TEXT    NOT NULL,
                UpdatedAt TEXT    NOT NULL
            );

            -- K2.2 tohumu: deep = claude-code / claude-opus-5 / high (olculen CLI varsayilani; gecis gorunur
            -- davranisi degistirmez). Bu DDL yalniz surumsuz DB'de, taban adiminda kosar. Kosul varsayilan satirinin
            -- YOKLUGU tohumu idempotent tutar: DDL ikinci kez kossa da operatorun sonradan sildigi 'deep' profili
            -- geri dirilmez. Varsayilan satiri silinemedigi icin tohum tam olarak bir kez, bos DB'de kosar.
            INSERT INTO ExecutionProfiles (Name, Catalog, ModelId, Effort, UpdatedAt)
            SELECT 'deep', 'claude-code', 'claude-opus-5', 'high', strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE NOT EXISTS (SELECT 1 FROM ExecutionProfileDefault)
              AND NOT EXISTS (SELECT 1 FROM ExecutionProfiles WHERE Name = 'deep');

            INSERT INTO ExecutionProfileDefault (Id, Profile, UpdatedAt)
            SELECT 1, 'deep', strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE NOT EXISTS (SELECT 1 FROM ExecutionProfileDefault);
            """);

        // Adds each ConductorDbSchema.ColumnAdditions column the tables lack, so tables kept by IF
        // NOT EXISTS gain columns their older definition did not have.
        AddMissingColumns(conn, tx);

        // Var olan ama isaret kolonu eksik tablolar yeniden kurulur.
        bool rebuilt = false;

        // A rebuild runs only for a table that exists and lacks its marker column; a table already
        // in the rebuilt shape has the marker, so running the baseline over it copies nothing, and
        // a table absent from the file is skipped.
        foreach (var rebuild in ConductorDbSchema.TableRebuilds)
        {
            if (TableExists(conn, tx, rebuild.Table) && !ColumnExists(conn, tx, rebuild.Table, rebuild.MarkerColumn))
            {
                // New table, copy, then the follow-up script, all on the step's transaction, so a
                // failing copy also rolls back the new table; the scripts themselves come from
                // ConductorDbSchema.
                Execute(conn, tx, rebuild.NewTableDdl);
                Execute(conn, tx, rebuild.CopySql);
                Execute(conn, tx, rebuild.PostSql);
                rebuilt = true;
            }
        }

        // A rebuilt table takes whatever shape NewTableDdl gives it, which may lack
        // ColumnAdditions entries, so the additions run once more; columns already present are
        // skipped by ColumnExists.
        if (rebuilt)
        {
            AddMissingColumns(conn, tx);
        }

        // The value renames run after all DDL, additions and rebuilds, and unconditionally: each
        // ConductorDbSchema.ValueRenames statement runs on every baseline pass.
        foreach (var statement in ConductorDbSchema.ValueRenames)
        {
            Execute(conn, tx, statement);
        }
    }

    /// <summary>
    /// Step 4 adds KeyRevokedAt to LaneTrees and starts TurnKeys, the per-turn key history keyed by
    /// (DispatchId, KeyId). Each existing turn with a KeyId gets one history row, and INSERT OR
    /// IGNORE on that key means a repeated backfill adds nothing.
    /// </summary>
    private static void ApplyLaneIdentity(IDbConnection conn, IDbTransaction tx)
    {
        if (!ColumnExists(conn, tx, "LaneTrees", "KeyRevokedAt"))
        {
            // Nullable, so existing trees read as having no recorded revocation; step 49 reads
            // this column together with KeyId.
            Execute(conn, tx, "ALTER TABLE LaneTrees ADD COLUMN KeyRevokedAt TEXT;");
        }

        // IX_TurnKeys_KeyId serves lookups from a key back to its turns, which the primary key,
        // led by DispatchId, cannot. Example: turn d1 with KeyId k1 and CreatedAt t0 becomes (d1,
        // k1, t0, NULL), bound and not revoked.
        Execute(conn, tx, """
            -- Turun kimlik gecmisi. RevokedAt kimligin iptal edildigi an (conductor'in yaptigi iptal; TTL ile dusus yazilmaz).
            CREATE TABLE IF NOT EXISTS TurnKeys (
                DispatchId TEXT NOT NULL,
                KeyId      TEXT NOT NULL,
                BoundAt    TEXT NOT NULL,
                RevokedAt  TEXT,
                PRIMARY KEY (DispatchId, KeyId)
            );
            CREATE INDEX IF NOT EXISTS IX_TurnKeys_KeyId ON TurnKeys (KeyId);

            -- Mevcut satirlarin tek KeyId'si gecmisin ilk girisidir (baglanma ani bilinmiyor: satirin yazilma ani).
            INSERT OR IGNORE INTO TurnKeys (DispatchId, KeyId, BoundAt)
                SELECT DispatchId, KeyId, CreatedAt FROM TurnLedger WHERE KeyId IS NOT NULL;
            """);
    }

    /// <summary>
    /// Step 5 adds TaskNumber and PhaseNumber to BuildJobRequests as nullable INTEGER, each checked
    /// on its own so a table with only one gains the other. Step 13 copies both into its rebuilt
    /// table, so it relies on this step having run.
    /// </summary>
    private static void ApplyRequesterAddress(IDbConnection conn, IDbTransaction tx)
    {
        if (!ColumnExists(conn, tx, "BuildJobRequests", "TaskNumber"))
        {
            Execute(conn, tx, "ALTER TABLE BuildJobRequests ADD COLUMN TaskNumber INTEGER;");
        }

        if (!ColumnExists(conn, tx, "BuildJobRequests", "PhaseNumber"))
        {
            Execute(conn, tx, "ALTER TABLE BuildJobRequests ADD COLUMN PhaseNumber INTEGER;");
        }
    }

    /// <summary>
    /// Step 11 replaces WorkFolders' single Project with the JSON array column Projects. The add
    /// and the conversion are guarded separately, so a table that has Projects but still has
    /// Project is converted, and one without Project only gains the column.
    /// </summary>
    private static void ApplyWorkFolderProjects(IDbConnection conn, IDbTransaction tx)
    {
        if (!ColumnExists(conn, tx, "WorkFolders", "Projects"))
        {
            // NOT NULL needs a default for ADD COLUMN; '[]' stays only on rows the conversion
            // below does not rewrite.
            Execute(conn, tx, "ALTER TABLE WorkFolders ADD COLUMN Projects TEXT NOT NULL DEFAULT '[]';");
        }

        if (ColumnExists(conn, tx, "WorkFolders", "Project"))
        {
            // Every row is rewritten, trimmed and lower-cased: ' Alpha ' becomes '["alpha"]'.
            // SQLite refuses DROP COLUMN on a column an index, constraint or view uses; such a
            // failure rolls back the whole step, including the new Projects column.
            Execute(conn, tx, """
                UPDATE WorkFolders SET Projects = json_array(lower(trim(Project)));
                ALTER TABLE WorkFolders DROP COLUMN Project;
                """);
        }
    }

    /// <summary>
    /// Step 13 rebuilds BuildJobRequests so a request can exist without a dispatch and can say
    /// whether it opened the job, then adds Trigger and Lane to BuildJobs.
    /// </summary>
    private static void ApplyBuildRequestOrigin(IDbConnection conn, IDbTransaction tx)
    {
        // Opened serves as the marker: a table that already has it is in the new shape and is not
        // rebuilt.
        if (!ColumnExists(conn, tx, "BuildJobRequests", "Opened"))
        {
            // Rows are copied in RequestedAt order, so the new AUTOINCREMENT Ids rise with request
            // time, and all copied rows take Opened 0. The old primary key (JobId, DispatchId)
            // becomes a unique index limited to rows with a DispatchId, so one job may hold
            // several unattributed requests. Dropping the old table drops
            // IX_BuildJobRequests_Dispatch, so it is created again.
            Execute(conn, tx, """
                CREATE TABLE BuildJobRequests_v13 (
                    Id                   INTEGER PRIMARY KEY AUTOINCREMENT,
                    JobId                TEXT    NOT NULL,
                    DispatchId           TEXT,               -- NULL = tura atfedilemedi (kabul olcumu, kimliksiz serit istegi)
                    RequestedAt          TEXT    NOT NULL,
                    TaskNumber           INTEGER,            -- NULL = sema surumu 5'ten once yazilmis satir
                    PhaseNumber          INTEGER,
                    Opened               INTEGER NOT NULL DEFAULT 0,   -- 1 = isi ACAN istek; 0 = paylasan
                    "Trigger"            TEXT,               -- lane-request | verify-dispatch | accept-gate; NULL = surum 13 oncesi
                    Lane                 TEXT,
                    LaneTreePath         TEXT,
                    TurnName             TEXT,
                    CoordinatorAddress   TEXT,
                    CoordinatorSessionId TEXT,
                    Caller               TEXT,               -- kabul olcumunde accept_turn cagiraninin kimligi
                    CoordinatorAbsence   TEXT
                );
                INSERT INTO BuildJobRequests_v13 (JobId, DispatchId, RequestedAt, TaskNumber, PhaseNumber)
                    SELECT JobId, DispatchId, RequestedAt, TaskNumber, PhaseNumber FROM BuildJobRequests ORDER BY RequestedAt;
                DROP TABLE BuildJobRequests;
                ALTER TABLE BuildJobRequests_v13 RENAME TO BuildJobRequests;
                CREATE INDEX IF NOT EXISTS IX_BuildJobRequests_Dispatch ON BuildJobRequests (DispatchId);
                CREATE INDEX IF NOT EXISTS IX_BuildJobRequests_Job ON BuildJobRequests (JobId, RequestedAt);
                CREATE UNIQUE INDEX IF NOT EXISTS UX_BuildJobRequests_JobDispatch ON BuildJobRequests (JobId, DispatchId)
                    WHERE DispatchId IS NOT NULL;
                """);
        }

        if (!ColumnExists(conn, tx, "BuildJobs", "Trigger"))
        {
            // TRIGGER is an SQL keyword, so the column name is quoted in DDL, while ColumnExists
            // compares the bare name that table_info returns.
            Execute(conn, tx, "ALTER TABLE BuildJobs ADD COLUMN \"Trigger\" TEXT;");
        }

        // Lane on BuildJobs is nullable; jobs queued earlier read NULL, and step 14 indexes this
        // column.
        if (!ColumnExists(conn, tx, "BuildJobs", "Lane"))
        {
            Execute(conn, tx, "ALTER TABLE BuildJobs ADD COLUMN Lane TEXT;");
        }
    }

    /// <summary>
    /// Step 15 adds ClosedBy and CloseArm to TurnLedger as nullable TEXT, each checked on its own;
    /// step 21 copies both, so it relies on this step.
    /// </summary>
    private static void ApplyTurnCloseTrace(IDbConnection conn, IDbTransaction tx)
    {
        if (!ColumnExists(conn, tx, "TurnLedger", "ClosedBy"))
        {
            Execute(conn, tx, "ALTER TABLE TurnLedger ADD COLUMN ClosedBy TEXT;");
        }

        if (!ColumnExists(conn, tx, "TurnLedger", "CloseArm"))
        {
            Execute(conn, tx, "ALTER TABLE TurnLedger ADD COLUMN CloseArm TEXT;");
        }
    }

    /// <summary>
    /// Step 20 adds four TurnLedger columns and creates TurnCloses and BuildSummaryOutbox; step 21
    /// copies the four columns, so it must come after.
    /// </summary>
    private static void ApplyTurnTimeline(IDbConnection conn, IDbTransaction tx)
    {
        // Each tuple pairs a column with its SQL type, so one guarded add serves INTEGER and TEXT
        // columns alike.
        foreach ((string column, string type) in new[]
                 {
                     ("CloseReason", "TEXT"),
                     ("DispatchReviewId", "INTEGER"),
                     ("DispatchReviewResult", "TEXT"),
                     ("DispatchPhaseStatus", "TEXT")
                 })
        {
            if (!ColumnExists(conn, tx, "TurnLedger", column))
            {
                Execute(conn, tx, $"ALTER TABLE TurnLedger ADD COLUMN {column} {type};");
            }
        }

        // IX_TurnCloses_Dispatch (DispatchId, Id) lists a turn's closes in insert order, with the
        // latest at the end, because AUTOINCREMENT never reuses or lowers Ids. BuildSummaryOutbox
        // holds one row per job, keyed by JobId.
        Execute(conn, tx, """
            -- Kapanis gecmisi: her kapanis bir satir, satir silinmez. Revive son satira ReopenedAt yazar; TurnLedger'in kapanis
            -- kolonlari son kapanisin kopyasidir.
            CREATE TABLE IF NOT EXISTS TurnCloses (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                DispatchId  TEXT NOT NULL,   -- TurnLedger.DispatchId
                ClosedAt    TEXT NOT NULL,
                CloseReason TEXT,            -- TurnCloseReason kapali kumesi
                ClosedBy    TEXT,            -- TurnCloser
                CloseArm    TEXT,            -- TurnCloseExemption kolu; yoksa NULL
                ReopenedAt  TEXT             -- NULL = bu kapanistan sonra dirilis yok
            );
            CREATE INDEX IF NOT EXISTS IX_TurnCloses_Dispatch ON TurnCloses (DispatchId, Id);

            -- Build isi ozeti OUTBOX'i (agent-ops api/build-summaries). Satir BITMIS isin gonderim borcudur; isin terminal kaydi
            -- ve biten ise yeni paylasim istegi Version'i artirip SentAt'i bosaltir. Govde gonderim aninda depodan kurulur.
            CREATE TABLE IF NOT EXISTS BuildSummaryOutbox (
                JobId          TEXT    NOT NULL PRIMARY KEY,  -- BuildJobs.Id
                Version        INTEGER NOT NULL,
                EnqueuedAt     TEXT    NOT NULL,
                SentAt         TEXT,               -- NULL = gonderilmedi (bekliyor)
                SentStatus     TEXT,               -- sunucu yaniti: created | updated | unchanged
                Attempts       INTEGER NOT NULL DEFAULT 0,
                LastAttemptAt  TEXT,
                LastError      TEXT,
                Rejections     INTEGER,            -- kalici red sayaci; tavanda DeadLetteredAt dolar
                DeadLetteredAt TEXT
            );
            """);
    }

    /// <summary>
    /// Step 24 replaces WorkFolders' single Surface with the JSON array column Surfaces and adds
    /// CoordinatorWrittenAt; each of the three parts is guarded on its own.
    /// </summary>
    private static void ApplyWorkFolderSurfaceSet(IDbConnection conn, IDbTransaction tx)
    {
        if (!ColumnExists(conn, tx, "WorkFolders", "Surfaces"))
        {
            // NOT NULL needs a default for ADD COLUMN; '[]' remains on rows the conversion below
            // does not rewrite.
            Execute(conn, tx, "ALTER TABLE WorkFolders ADD COLUMN Surfaces TEXT NOT NULL DEFAULT '[]';");
        }

        if (ColumnExists(conn, tx, "WorkFolders", "Surface"))
        {
            // Every row becomes a one-element array of its trimmed, lower-cased value: 'MCP '
            // becomes '["mcp"]'. DROP COLUMN failing on a used column rolls back the whole step.
            Execute(conn, tx, """
                UPDATE WorkFolders SET Surfaces = json_array(lower(trim(Surface)));
                ALTER TABLE WorkFolders DROP COLUMN Surface;
                """);
        }

        if (!ColumnExists(conn, tx, "WorkFolders", "CoordinatorWrittenAt"))
        {
            // Nullable TEXT; existing folders read NULL.
            Execute(conn, tx, "ALTER TABLE WorkFolders ADD COLUMN CoordinatorWrittenAt TEXT;");
        }
    }

    /// <summary>
    /// Step 30 turns ExecutionProfiles' single Surface and FallbackSurface into the JSON array
    /// columns Surfaces and FallbackSurfaces, each part guarded by a column check.
    /// </summary>
    private static void ApplyProfileSurfaceSet(IDbConnection conn, IDbTransaction tx)
    {
        if (!ColumnExists(conn, tx, "ExecutionProfiles", "Surfaces"))
        {
            // The default '["mcp"]' is what rows with a NULL or blank Surface keep, since the
            // update below skips them; in C# the inner quotes are escaped.
            Execute(conn, tx, "ALTER TABLE ExecutionProfiles ADD COLUMN Surfaces TEXT NOT NULL DEFAULT '[\"mcp\"]';");
        }

        if (!ColumnExists(conn, tx, "ExecutionProfiles", "FallbackSurfaces"))
        {
            // Nullable: a profile without a fallback keeps NULL here after conversion.
            Execute(conn, tx, "ALTER TABLE ExecutionProfiles ADD COLUMN FallbackSurfaces TEXT;");
        }

        if (ColumnExists(conn, tx, "ExecutionProfiles", "Surface"))
        {
            // 'none' in any case or spacing maps to an empty array, and any other value to a
            // one-element array: ' Sandbox' becomes '["sandbox"]', 'NONE' becomes '[]', and NULL
            // or '' keeps the default '["mcp"]'.
            Execute(conn, tx, """
                UPDATE ExecutionProfiles SET Surfaces = CASE
                    WHEN lower(trim(Surface)) = 'none' THEN json_array()
                    ELSE json_array(lower(trim(Surface))) END
                WHERE Surface IS NOT NULL AND trim(Surface) <> '';
                ALTER TABLE ExecutionProfiles DROP COLUMN Surface;
                """);
        }

        if (ColumnExists(conn, tx, "ExecutionProfiles", "FallbackSurface"))
        {
            // Only profiles with a fallback catalog or model are touched. A non-blank
            // FallbackSurface converts like Surface above; a blank one gives '["mcp"]' if
            // FallbackSurfaces is still NULL and otherwise keeps it. Example: FallbackCatalog set,
            // FallbackSurface NULL, FallbackSurfaces NULL gives '["mcp"]'; with no fallback at all
            // FallbackSurfaces stays NULL.
            Execute(conn, tx, """
                UPDATE ExecutionProfiles SET FallbackSurfaces = CASE
                    WHEN FallbackSurface IS NOT NULL AND trim(FallbackSurface) <> '' THEN
                        CASE WHEN lower(trim(FallbackSurface)) = 'none' THEN json_array()
                             ELSE json_array(lower(trim(FallbackSurface))) END
                    WHEN FallbackSurfaces IS NULL THEN json_array('mcp')
                    ELSE FallbackSurfaces END
                WHERE FallbackCatalog IS NOT NULL OR FallbackModelId IS NOT NULL;
                ALTER TABLE ExecutionProfiles DROP COLUMN FallbackSurface;
                """);
        }
    }

    /// <summary>
    /// Walks ConductorDbSchema.ColumnAdditions and adds each column its table lacks; running it
    /// twice adds nothing the second time.
    /// </summary>
    private static void AddMissingColumns(IDbConnection conn, IDbTransaction tx)
    {
        foreach (var addition in ConductorDbSchema.ColumnAdditions)
        {
            if (!ColumnExists(conn, tx, addition.Table, addition.Column))
            {
                // Table, column and type are formatted into the DDL because ALTER TABLE takes no
                // parameters; all three come from the schema list.
                Execute(conn, tx, $"ALTER TABLE {addition.Table} ADD COLUMN {addition.Column} {addition.Type};");
            }
        }
    }

    /// <summary>
    /// Runs one SQL text on the given transaction; batches passed here hold several statements, so
    /// the provider has to run all of them in a single call.
    /// </summary>
    private static void Execute(IDbConnection conn, IDbTransaction tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        // A command run while the connection has an open transaction has to be enlisted in it;
        // this also makes each step's statements commit or roll back together.
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Asks sqlite_master whether a table of this name exists; type='table' excludes views and
    /// indexes of the same name.
    /// </summary>
    private static bool TableExists(IDbConnection conn, IDbTransaction tx, string table)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The name is bound as a parameter and compared with '=', so it must match the stored
        // table name's case exactly, unlike ColumnExists.
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@name;";
        var p = cmd.CreateParameter();
        p.ParameterName = "@name";
        p.Value = table;
        cmd.Parameters.Add(p);
        // ExecuteScalar yields null when no row matches, which means the table does not exist.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Reports whether a table has a column, comparing names without case.
    /// </summary>
    private static bool ColumnExists(IDbConnection conn, IDbTransaction tx, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"PRAGMA table_info({table});";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Column 1 of table_info is the column name; the case-insensitive comparison matches
            // SQLite's own case-insensitive identifiers.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
