/*
 * Supplies the conductor's SQLite schema as constant SQL text and small descriptor lists: a
 * baseline Ddl, a QueryIndexes set, and numbered steps whose version constants cover each integer
 * from 1 to 64 once, declared out of numeric order. No SQL runs here. TableRebuilds,
 * ColumnAdditions, ValueRenames and the column-name lists describe further changes as data. Later
 * strings read columns that lower-numbered steps add, so each string is valid only on the schema
 * that comes before it. Guarded statements (IF NOT EXISTS, INSERT OR IGNORE, NOT EXISTS) can run
 * twice; a plain ADD COLUMN fails when repeated, and the rebuilds and column moves are
 * single-pass.
 */
namespace PriroTec.Conductor.Persistence;

/// <summary>Conductor'in kendi tablolari. Index DDL'leri IF NOT EXISTS ile tekrar kosar.</summary>
public static class ConductorDbSchema
{
    /// <summary>
    /// This is the lowest version number and pairs with Ddl. Every other version constant in the
    /// class is higher, up to 64.
    /// </summary>
    public const int BaselineVersion = 1;

    /// <summary>
    /// Pairs with QueryIndexes. Every statement there is guarded with IF NOT EXISTS or IF EXISTS,
    /// so that text can be executed again at any later version and leaves an already indexed store
    /// as it is.
    /// </summary>
    public const int QueryIndexesVersion = 2;

    /// <summary>
    /// Statement order matters in one place: the NOCASE address index is created before
    /// IX_BuildJobs_Address is dropped; Ddl defines that index with the default BINARY collation on
    /// the same three columns. SQLite uses a partial index only when the query's WHERE implies the
    /// index condition. So IX_TurnLedger_Sessions needs SessionId IS NOT NULL in the query, and
    /// IX_TurnLedger_UsagePending needs both of its conditions. In IX_TurnLedger_Open, ClosedAt
    /// leads, so open rows (ClosedAt NULL) form one run ordered by CreatedAt, and reading that run
    /// backwards gives newest first.
    /// </summary>
    public const string QueryIndexes = """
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
        """;

    /// <summary>
    /// Every table and index in the baseline is guarded by IF NOT EXISTS, and the two trailing seed
    /// inserts are guarded by NOT EXISTS, so a second run adds nothing. The seed order is required:
    /// the profile insert tests that ExecutionProfileDefault is empty, so it must run before the
    /// default row is written. Swapped, it would see row 1, skip, and leave the default naming an
    /// absent profile. On an empty store the first insert adds 'deep' and the second adds row 1
    /// naming it. The strftime pattern writes UTC time with millisecond seconds.
    /// </summary>
    public const string Ddl = """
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
        """;

    /// <summary>
    /// Declared without a companion SQL string or column list in this class. It also shows that
    /// declaration order is not version order: 57 sits here ahead of 5 and 13.
    /// </summary>
    public const int EffortScreenOptionsVersion = 57;

    /// <summary>
    /// The BuildJobRequests rebuild text marks a NULL TaskNumber as a row written before schema
    /// version 5, which is this number. That rebuild's SELECT reads TaskNumber and PhaseNumber from
    /// the old table, so both columns must already exist there when it runs.
    /// </summary>
    public const int RequesterAddressVersion = 5;

    /// <summary>
    /// Matches the _v13 suffix of the temporary table in BuildRequestOriginRebuild, which follows.
    /// </summary>
    public const int BuildRequestOriginVersion = 13;

    /// <summary>
    /// Rebuilds BuildJobRequests by create, copy, drop and rename. The composite primary key gives
    /// way to an AUTOINCREMENT Id, and (JobId, DispatchId) stays unique only where DispatchId is
    /// set, so one job can record any number of unattributed requests. The copy's ORDER BY
    /// RequestedAt makes Ids follow request time: rows stamped 09:00 and 08:00 get Ids 2 and 1.
    /// Copied rows take Opened 0 and NULL in every new column. The indexes are recreated because
    /// dropping the old table removes its index. Run a second time, the copy would reset Opened and
    /// blank every unlisted column.
    /// </summary>
    public const string BuildRequestOriginRebuild = """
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
        """;

    /// <summary>
    /// Pairs with BuildListIndexes.
    /// </summary>
    public const int BuildListIndexesVersion = 14;

    /// <summary>
    /// Both indexes end in QueuedAt DESC then Id, so a newest-first listing reads them in index
    /// order, with Id breaking ties between equal QueuedAt values. IX_BuildJobs_Lane puts Lane
    /// first, so it serves only queries that fix a lane. It names a Lane column on BuildJobs, which
    /// must therefore exist before this runs. IF NOT EXISTS makes a repeat harmless.
    /// </summary>
    public const string BuildListIndexes = """
        CREATE INDEX IF NOT EXISTS IX_BuildJobs_QueuedAt ON BuildJobs (QueuedAt DESC, Id);
        CREATE INDEX IF NOT EXISTS IX_BuildJobs_Lane ON BuildJobs (Lane, QueuedAt DESC, Id);
        """;

    /// <summary>
    /// Pairs with BuildRequestAcceptStageAdd. Its number is above 13, so the column lands on the
    /// table the version-13 rebuild produced. In the reverse order, that rebuild's copy, which
    /// lists no AcceptStage, would have dropped it.
    /// </summary>
    public const int BuildRequestAcceptStageVersion = 19;

    /// <summary>
    /// Adds a nullable column, so existing requests read NULL. SQLite rejects ADD COLUMN when the
    /// column already exists, so this statement suits a single application.
    /// </summary>
    public const string BuildRequestAcceptStageAdd =
        "ALTER TABLE BuildJobRequests ADD COLUMN AcceptStage TEXT;";

    /// <summary>
    /// Pairs with SandboxJobs.
    /// </summary>
    public const int SandboxJobsVersion = 26;

    /// <summary>
    /// Stores one row per sandbox job, with the rest of its state kept as JSON in Record.
    /// IX_SandboxJobs_KeyStatus serves filters on KeyId alone or on KeyId with Status, but not on
    /// Status alone, because KeyId leads. SQLite keeps NULL keys in IX_SandboxJobs_FinishedAt, so
    /// unfinished jobs are indexed too and come first in ascending order.
    /// </summary>
    public const string SandboxJobs = """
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
        """;

    /// <summary>
    /// Pairs with BuildJobReads.
    /// </summary>
    public const int BuildJobReadsVersion = 31;

    /// <summary>
    /// The primary key allows one read row per job and turn. A second plain INSERT for the same
    /// pair fails, so a writer facing repeat reads has to update or ignore. Lookups by DispatchId
    /// alone cannot use the key, since JobId leads it.
    /// </summary>
    public const string BuildJobReads = """
        CREATE TABLE IF NOT EXISTS BuildJobReads (
            JobId      TEXT NOT NULL,   -- BuildJobs.Id
            DispatchId TEXT NOT NULL,   -- TurnLedger.DispatchId
            ReadAt     TEXT NOT NULL,
            Via        TEXT NOT NULL,   -- read_build_result | request_build
            Absence    TEXT,            -- NULL = okuma bu tura atfedildi
            PRIMARY KEY (JobId, DispatchId)
        );
        """;

    /// <summary>
    /// Shares its prefix with DispatchJobErrorCodeColumns, the two column names declared near the
    /// end of the class. No SQL string here carries this number.
    /// </summary>
    public const int DispatchJobErrorCodeVersion = 39;

    /// <summary>
    /// Shares its prefix with BuildRequestAbsenceCodeColumns. Those two names share their stem with
    /// the free-text CoordinatorAbsence column that the version-13 rebuild creates; the list itself
    /// names no table.
    /// </summary>
    public const int BuildRequestAbsenceCodeVersion = 41;

    /// <summary>
    /// Pairs with LmStudioCatalogSnapshot. It is declared ahead of 53, which follows.
    /// </summary>
    public const int LmStudioCatalogSnapshotVersion = 59;

    /// <summary>
    /// Single-row table. The CHECK forces Id 1, so an insert with any other Id fails, and a second
    /// insert with Id 1 hits the primary key. Keeping a fresh snapshot therefore means replacing or
    /// updating that one row. ModelKeys holds the whole key list as one JSON array.
    /// </summary>
    public const string LmStudioCatalogSnapshot = """
        CREATE TABLE IF NOT EXISTS LmStudioCatalogSnapshot (
            Id        INTEGER NOT NULL PRIMARY KEY CHECK (Id = 1),
            ModelKeys TEXT    NOT NULL,   -- JSON dizi: LM Studio model anahtarlari
            ReadAt    TEXT    NOT NULL    -- okumanin zamani (ISO-8601, UTC)
        );
        """;

    /// <summary>
    /// Pairs with LocalModelCandidates.
    /// </summary>
    public const int LocalModelCandidatesVersion = 53;

    /// <summary>
    /// INSERT OR IGNORE seeds key by key. A key already present keeps its row, so a Candidate flag
    /// or Label changed afterwards survives a rerun, and only absent keys are added. ModelKey is
    /// NOCASE, so a stored key that differs from a seed only in letter case also blocks that seed.
    /// Of the four seeds, two are marked as candidates with 1 and two are not, with 0. Each gets
    /// its own UpdatedAt from strftime.
    /// </summary>
    public const string LocalModelCandidates = """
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
        """;

    /// <summary>
    /// Pairs with ProbeFixtures, the string declared after the next constant.
    /// </summary>
    public const int ProbeFixturesVersion = 63;

    /// <summary>
    /// Declared without a SQL string or column list of its own in this class. 64 is the highest
    /// version number here.
    /// </summary>
    public const int ProbeRunFixtureVersion = 64;

    /// <summary>
    /// The three tables have no foreign keys between them, so links hold only as far as writers
    /// keep them. ProbeFixtures is addressed by content: Id is the SHA-256 of the bytes, so storing
    /// the same bytes twice hits the primary key and one row serves both. ProbeScenarioVersions
    /// gives each composition a growing Seq, and the (ScenarioId, Seq) index finds a scenario's
    /// newest version at the end of its run. ProbeScenarioVersionFixtures keys on (VersionId,
    /// Kind), so a version holds at most one fixture per kind, for example one scenario, one
    /// criteria and one codebase fixture.
    /// </summary>
    public const string ProbeFixtures = """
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
        """;

    /// <summary>
    /// Shares its prefix with ProbeTextCodeColumns, eight table and column pairs across ProbeRuns,
    /// ProbeCampaigns and ProbeEnvelopeProfiles.
    /// </summary>
    public const int ProbeTextCodeVersion = 43;
    /// <summary>
    /// Shares its prefix with ProbeSuiteTextCodeColumns, which covers ProbeRegister and
    /// ProbeRunSteps. It is one number above ProbeTextCodeVersion.
    /// </summary>
    public const int ProbeSuiteTextCodeVersion = 44;

    /// <summary>
    /// Pairs with ProbeCampaignDiskSamplingRebuild below. The rebuild lifts NOT NULL from
    /// SamplingDeclared and adds DiskSampling, which the copy does not fill, so every existing
    /// campaign reads NULL there. Its INSERT names StatusReasonCode, StatusReasonParams and
    /// StatusReasonParts, which ProbeTextCodeColumns lists under version 43, so the old table must
    /// carry them first. The ModelKey index is recreated because dropping ProbeCampaigns drops it.
    /// </summary>
    public const int ProbeCampaignDiskSamplingVersion = 62;

    /// <summary>SQLite bir NOT NULL kisitini yerinde kaldiramadigi icin TABLO YENIDEN KURULUMU yapar.</summary>
    public const string ProbeCampaignDiskSamplingRebuild =
        """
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
        """;

    /// <summary>
    /// Pairs with ProjectRootedSettings below, whose tables are all guarded by IF NOT EXISTS.
    /// ProjectCheckouts keys on (Project, Path), both NOCASE, so one project may list several
    /// clones, while two paths that differ only in case count as one. LaneSeats keeps Enabled
    /// nullable so that NULL and 0 stay distinct. LaneTrees is keyed by normalized tree path, like
    /// LaneKeys in Ddl. Later steps extend these tables: ExpectedBranch (22), KeyExpiresAt (27),
    /// and Areas (33) and Kind (37) on LaneSeats.
    /// </summary>
    public const int ProjectRootedSettingsVersion = 3;

    /// <summary>P1: makine-yerel kayit yalniz proje -> klon yolu (repo koku, normalize). App'in reposu klonun taban
    /// ref'indeki worktree-scopes.json'dan cozulur; burada app YOKTUR.</summary>
    public const string ProjectRootedSettings = """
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
        """;

    /// <summary>
    /// Pairs with LaneIdentity.
    /// </summary>
    public const int LaneIdentityVersion = 4;

    /// <summary>
    /// Creates the per-turn key history and backfills it from TurnLedger.KeyId, using each turn's
    /// CreatedAt as BoundAt. The (DispatchId, KeyId) key lets one turn hold several keys over time,
    /// and IX_TurnKeys_KeyId serves the lookup from key to turns. INSERT OR IGNORE makes the
    /// backfill repeatable: a turn d1 with KeyId k1 yields one row (d1, k1, its CreatedAt, NULL),
    /// and a second run skips it.
    /// </summary>
    public const string LaneIdentity = """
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
        """;

    /// <summary>
    /// Pairs with ProjectRoots.
    /// </summary>
    public const int ProjectRootsVersion = 6;

    /// <summary>
    /// Holds one path per project, unlike ProjectCheckouts, which keys on project and path
    /// together. Project is NOCASE, so names that differ only in case share one row.
    /// </summary>
    public const string ProjectRoots = """
        CREATE TABLE IF NOT EXISTS ProjectRoots (
            Project   TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,
            Path      TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL
        );
        """;

    /// <summary>
    /// Pairs with PendingSeen. Version 55 later adds GoneAt to this table.
    /// </summary>
    public const int PendingSeenVersion = 18;

    /// <summary>
    /// The three-part key allows one seen row per project, kind and item. NOCASE on Project makes
    /// project names match regardless of letter case.
    /// </summary>
    public const string PendingSeen = """
        CREATE TABLE IF NOT EXISTS PendingSeen (
            Project TEXT NOT NULL COLLATE NOCASE,
            Kind    TEXT NOT NULL,   -- PendingKinds; okunamayan kaynagin kumesi korunur
            ItemKey TEXT NOT NULL,   -- PendingItem.Key
            SeenAt  TEXT NOT NULL,
            PRIMARY KEY (Project, Kind, ItemKey)
        );
        """;

    /// <summary>
    /// Pairs with two strings: PendingSeenGoneAtAdd, which alters the version-18 table, and
    /// PendingReads, which creates two new tables.
    /// </summary>
    public const int PendingReadsVersion = 55;

    /// <summary>
    /// Nullable addition, so every row already in PendingSeen reads GoneAt NULL. Repeating the
    /// ALTER fails once the column exists.
    /// </summary>
    public const string PendingSeenGoneAtAdd =
        "ALTER TABLE PendingSeen ADD COLUMN GoneAt TEXT;";

    /// <summary>
    /// PendingReads reuses PendingSeen's key shape (Project NOCASE, Kind, ItemKey), so an item maps
    /// to at most one row in each table. All three of its timestamps are nullable.
    /// PendingReadBaselines holds one StartedAt per project and kind.
    /// </summary>
    public const string PendingReads = """
        CREATE TABLE IF NOT EXISTS PendingReads (
            Project      TEXT NOT NULL COLLATE NOCASE,
            Kind         TEXT NOT NULL,   -- PendingKinds
            ItemKey      TEXT NOT NULL,   -- PendingItem.Key
            WaitingSince TEXT,            -- kaynagin son okunan bekleme baslangici (ISO-8601 UTC); NULL = tasimiyor
            ReadAt       TEXT,            -- NULL = okunmamis
            GoneAt       TEXT,            -- tutulan turde kaynaktan dustugu an; NULL = kuyrukta
            PRIMARY KEY (Project, Kind, ItemKey)
        );
        CREATE TABLE IF NOT EXISTS PendingReadBaselines (
            Project   TEXT NOT NULL COLLATE NOCASE,
            Kind      TEXT NOT NULL,
            StartedAt TEXT NOT NULL,
            PRIMARY KEY (Project, Kind)
        );
        """;

    /// <summary>
    /// Pairs with CheckoutExpectedBranchAdd.
    /// </summary>
    public const int CheckoutExpectedBranchVersion = 22;

    /// <summary>
    /// Alters ProjectCheckouts, which the version-3 string creates, so that step must come first.
    /// Existing checkouts read NULL.
    /// </summary>
    public const string CheckoutExpectedBranchAdd =
        "ALTER TABLE ProjectCheckouts ADD COLUMN ExpectedBranch TEXT;";

    /// <summary>
    /// Pairs with LaneKeyExpiryAdd.
    /// </summary>
    public const int LaneKeyExpiryVersion = 27;

    /// <summary>
    /// Alters LaneTrees, created by the version-3 string. Existing trees read NULL.
    /// </summary>
    public const string LaneKeyExpiryAdd =
        "ALTER TABLE LaneTrees ADD COLUMN KeyExpiresAt TEXT;";

    /// <summary>
    /// Pairs with LaneSeatAreasAdd.
    /// </summary>
    public const int LaneSeatAreasVersion = 33;

    /// <summary>
    /// SQLite accepts NOT NULL on ADD COLUMN only with a non-NULL default. Here every existing seat
    /// reads '[]', an empty JSON array, without a separate UPDATE.
    /// </summary>
    public const string LaneSeatAreasAdd =
        "ALTER TABLE LaneSeats ADD COLUMN Areas TEXT NOT NULL DEFAULT '[]';";

    /// <summary>
    /// Pairs with PhaseAreaChoices.
    /// </summary>
    public const int PhaseAreaChoicesVersion = 36;

    /// <summary>
    /// Keeps every area choice as history. The partial unique index allows only one open row
    /// (RemovedAt NULL) per project, task and phase, while removed rows are unlimited. Choosing A,
    /// removing it, then choosing B leaves two rows, with only B open. Writing B before stamping
    /// RemovedAt on A would violate the index, so the removal has to come first.
    /// </summary>
    public const string PhaseAreaChoices = """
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
        """;

    /// <summary>
    /// Pairs with LaneSeatKindAdd.
    /// </summary>
    public const int LaneSeatKindVersion = 37;

    /// <summary>
    /// Through the default, every existing seat becomes 'work', as NOT NULL on ADD COLUMN requires.
    /// </summary>
    public const string LaneSeatKindAdd =
        "ALTER TABLE LaneSeats ADD COLUMN Kind TEXT NOT NULL DEFAULT 'work';";

    /// <summary>
    /// Pairs with RunnerPaths.
    /// </summary>
    public const int RunnerPathsVersion = 38;

    /// <summary>
    /// Holds one path per runner and shell. Both key columns are NOCASE, so a second write for the
    /// same pair in any letter case conflicts with the first.
    /// </summary>
    public const string RunnerPaths = """
        CREATE TABLE IF NOT EXISTS RunnerPaths (
            Runner    TEXT NOT NULL COLLATE NOCASE,   -- claude
            Shell     TEXT NOT NULL COLLATE NOCASE,   -- wsl | windows
            Path      TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL,
            PRIMARY KEY (Runner, Shell)
        );
        """;

    /// <summary>
    /// Shares its prefix with StoreMigrationDetailCodeColumns, three names whose stem matches the
    /// free-text Detail column of StoreMigrations from version 3.
    /// </summary>
    public const int StoreMigrationDetailCodeVersion = 42;

    /// <summary>
    /// Pairs with RevokedKeys.
    /// </summary>
    public const int RevokedKeysVersion = 49;
    /// <summary>
    /// Builds one revocation row per key from TurnKeys.RevokedAt and LaneTrees.KeyRevokedAt. UNION
    /// ALL keeps duplicates, which GROUP BY and MIN fold so the earliest time wins: a key revoked
    /// at 09:50 in LaneTrees and 10:05 in TurnKeys gets 09:50. MIN compares TEXT, which orders
    /// ISO-8601 stamps chronologically only when they share one format and zone. INSERT OR IGNORE
    /// leaves a key already present untouched, even if a source holds an earlier time. The SELECT
    /// reads LaneTrees.KeyRevokedAt, so that column must exist first.
    /// </summary>
    public const string RevokedKeys = """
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
        """;

    /// <summary>
    /// Pairs with SessionCostScan.
    /// </summary>
    public const int SessionCostScanVersion = 56;

    /// <summary>
    /// SessionTranscripts is keyed by file path, so a session with main and subagent transcripts
    /// has several rows sharing SessionId, found through its index. The outbox pending index leads
    /// with the expression LastAttemptAt IS NOT NULL, which is 0 for untried rows and 1 for tried
    /// ones. In index order, fresh rows therefore come before retries, retries by oldest attempt,
    /// then by EnqueuedAt. Being partial, the index helps only queries that also require SentAt and
    /// DeadLetteredAt to be NULL. TurnSessionHistory holds one row per turn and session.
    /// </summary>
    public const string SessionCostScan = """
        CREATE TABLE IF NOT EXISTS SessionTranscripts (
            Path            TEXT    NOT NULL PRIMARY KEY,   -- dosyanin tam yolu
            SessionId       TEXT    NOT NULL,
            Kind            TEXT    NOT NULL,               -- main | subagent (TurnUsageSource)
            Length          INTEGER NOT NULL,               -- son taramada gorulen dosya boyu
            ModifiedAt      TEXT    NOT NULL,               -- son taramada gorulen degisim ani
            Position        TEXT    NOT NULL,               -- TurnTranscriptPosition (JSON)
            Usage           TEXT    NOT NULL,               -- TurnModelUsage listesi (JSON)
            RecentIds       TEXT    NOT NULL,               -- son sayilan mesaj kimlikleri (JSON)
            Cwd             TEXT,                           -- ilk kaydin cwd'si; NULL = gorulmedi
            FirstActivityAt TEXT,                           -- ilk kaydin zamani; NULL = gorulmedi
            LastActivityAt  TEXT,
            ScannedAt       TEXT    NOT NULL
        );
        CREATE INDEX IF NOT EXISTS IX_SessionTranscripts_Session ON SessionTranscripts (SessionId);

        CREATE TABLE IF NOT EXISTS SessionCostOutbox (
            SessionId       TEXT    NOT NULL PRIMARY KEY,
            Version         INTEGER NOT NULL,
            EnqueuedAt      TEXT    NOT NULL,
            SentAt          TEXT,               -- NULL = islenmedi (bekliyor)
            SentStatus      TEXT,               -- created | updated | unchanged | withdrawn | excluded | empty
            SentProject     TEXT,               -- son kabul edilen route projesi; NULL = sunucuda satiri yok
            SentTurnsDriven INTEGER,
            Attempts        INTEGER NOT NULL DEFAULT 0,
            LastAttemptAt   TEXT,
            LastError       TEXT,
            Rejections      INTEGER,
            DeadLetteredAt  TEXT
        );
        CREATE INDEX IF NOT EXISTS IX_SessionCostOutbox_Pending
            ON SessionCostOutbox (LastAttemptAt IS NOT NULL, LastAttemptAt, EnqueuedAt)
            WHERE SentAt IS NULL AND DeadLetteredAt IS NULL;

        CREATE TABLE IF NOT EXISTS TurnSessionHistory (
            DispatchId TEXT NOT NULL,   -- TurnLedger.DispatchId
            SessionId  TEXT NOT NULL,   -- gecisle silinen oturum kimligi
            RecordedAt TEXT NOT NULL,
            PRIMARY KEY (DispatchId, SessionId)
        );
        CREATE INDEX IF NOT EXISTS IX_TurnSessionHistory_Session ON TurnSessionHistory (SessionId);
        """;

    /// <summary>
    /// Pairs with SessionTranscriptsUndatedAdd and SessionTranscriptsReset.
    /// </summary>
    public const int SessionCostDayVersion = 58;

    /// <summary>
    /// Nullable addition to SessionTranscripts; existing rows read NULL.
    /// </summary>
    public const string SessionTranscriptsUndatedAdd =
        "ALTER TABLE SessionTranscripts ADD COLUMN Undated TEXT;";

    /// <summary>
    /// Deletes every row, since there is no WHERE. Those rows hold each file's last seen length,
    /// modification time, position and counted usage, so afterwards no transcript has a stored
    /// position.
    /// </summary>
    public const string SessionTranscriptsReset = "DELETE FROM SessionTranscripts;";

    /// <summary>
    /// Declared without a SQL string or column list in this class.
    /// </summary>
    public const int SessionTranscriptOwnerVersion = 60;

    /// <summary>
    /// Pairs with SessionCostOutboxSentFoldersAdd.
    /// </summary>
    public const int SessionCostFolderFingerprintVersion = 61;

    /// <summary>
    /// Nullable addition to SessionCostOutbox; rows already queued read NULL.
    /// </summary>
    public const string SessionCostOutboxSentFoldersAdd =
        "ALTER TABLE SessionCostOutbox ADD COLUMN SentFolders TEXT;";

    /// <summary>
    /// Pairs with TurnPermissionRules. Versions 23 and 25 later widen its unique key.
    /// </summary>
    public const int TurnPermissionRulesVersion = 7;

    /// <summary>
    /// The unique index is on an expression. IFNULL(Project, '') maps NULL to an empty string
    /// because SQLite treats NULLs as distinct in unique indexes; without it, two rules ('x',
    /// 'all', NULL) could both be stored. As a side effect, an empty-string Project and a NULL
    /// Project also collide.
    /// </summary>
    public const string TurnPermissionRules = """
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
        """;

    /// <summary>
    /// Declared without a SQL string or column list in this class.
    /// </summary>
    public const int TurnCloseTraceVersion = 15;

    /// <summary>
    /// Pairs with TurnTimeline.
    /// </summary>
    public const int TurnTimelineVersion = 20;

    /// <summary>
    /// TurnCloses uses an AUTOINCREMENT Id, so within one turn a larger Id is a later close.
    /// IX_TurnCloses_Dispatch on (DispatchId, Id) lets the last close of a turn be read from the
    /// end of its run. BuildSummaryOutbox follows TurnSummaryOutbox's shape but is created with
    /// Rejections and DeadLetteredAt inline, while TurnSummaryOutbox receives those two columns
    /// through ColumnAdditions.
    /// </summary>
    public const string TurnTimeline = """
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
        """;

    /// <summary>
    /// Pairs with IssueTurnBindingRebuild.
    /// </summary>
    public const int IssueTurnBindingVersion = 21;

    /// <summary>
    /// Rebuilds TurnLedger so a turn binds either to a phase or to an issue work item. TaskNumber
    /// and PhaseNumber lose NOT NULL, and the CHECK demands exactly one complete binding: both
    /// numbers with no issue columns, or no numbers with all three issue columns. Copied rows had
    /// non-NULL numbers and get NULL issue columns, so each satisfies the first branch. The copy
    /// names close and DispatchReview columns, which must exist beforehand. Columns with higher
    /// version numbers, such as SkillEvidence at 32, are absent and come from their own ALTER
    /// strings. Every index is recreated, plus IX_TurnLedger_IssueOpen over open turns.
    /// </summary>
    public const string IssueTurnBindingRebuild = """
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
        """;

    /// <summary>
    /// Pairs with TurnPermissionRuleLaneAdd and TurnPermissionRuleLaneKey, in that order.
    /// </summary>
    public const int TurnPermissionRuleLaneVersion = 23;

    /// <summary>
    /// Nullable, so existing rules read NULL Lane, which the widened key maps to ''.
    /// </summary>
    public const string TurnPermissionRuleLaneAdd =
        "ALTER TABLE TurnPermissionRules ADD COLUMN Lane TEXT;";

    /// <summary>
    /// The old index is dropped first: while an index named UX_TurnPermissionRules_Key exists, the
    /// IF NOT EXISTS create would do nothing and the narrower key would stay. Afterwards the same
    /// rule, intent and project may appear once per lane, with NULL and '' counting as one lane.
    /// The index reads Lane, so the ALTER above must run first.
    /// </summary>
    public const string TurnPermissionRuleLaneKey = """
        DROP INDEX IF EXISTS UX_TurnPermissionRules_Key;
        CREATE UNIQUE INDEX IF NOT EXISTS UX_TurnPermissionRules_Key
            ON TurnPermissionRules (Rule, Intent, IFNULL(Project, ''), IFNULL(Lane, ''));
        """;

    /// <summary>
    /// Pairs with TurnPermissionRuleRoleAdd and TurnPermissionRuleRoleKey.
    /// </summary>
    public const int TurnPermissionRuleRoleVersion = 25;

    /// <summary>
    /// Nullable; existing rules read NULL Role.
    /// </summary>
    public const string TurnPermissionRuleRoleAdd =
        "ALTER TABLE TurnPermissionRules ADD COLUMN Role TEXT;";

    /// <summary>
    /// The index is dropped first for the same reason as in version 23. The key now spans Rule,
    /// Intent, Project, Role and Lane, with each nullable part folded to '' so NULLs collide. It
    /// still includes Lane, so it assumes the version-23 column is present.
    /// </summary>
    public const string TurnPermissionRuleRoleKey = """
        DROP INDEX IF EXISTS UX_TurnPermissionRules_Key;
        CREATE UNIQUE INDEX IF NOT EXISTS UX_TurnPermissionRules_Key
            ON TurnPermissionRules (Rule, Intent, IFNULL(Project, ''), IFNULL(Role, ''), IFNULL(Lane, ''));
        """;

    /// <summary>
    /// Pairs with the four ExecutionProfiles strings that follow: two additions, then two moves
    /// that read them.
    /// </summary>
    public const int ProfileSurfaceSetVersion = 30;

    /// <summary>
    /// NOT NULL with a default, so each existing profile starts with a one-element JSON array
    /// holding mcp. The C# escapes put plain double quotes into the SQL literal.
    /// </summary>
    public const string ProfileSurfacesAdd =
        "ALTER TABLE ExecutionProfiles ADD COLUMN Surfaces TEXT NOT NULL DEFAULT '[\"mcp\"]';";

    /// <summary>
    /// Nullable, so profiles start with no fallback surface list. ProfileFallbackSurfacesMove fills
    /// it only for profiles that have a fallback.
    /// </summary>
    public const string ProfileFallbackSurfacesAdd =
        "ALTER TABLE ExecutionProfiles ADD COLUMN FallbackSurfaces TEXT;";

    /// <summary>
    /// Moves the single Surface into the Surfaces array, trimmed and lower-cased. ' Sandbox '
    /// becomes an array holding sandbox, 'none' becomes an empty array, and a NULL or blank Surface
    /// keeps the added default. Surface is then dropped, so the string cannot run twice: the UPDATE
    /// would name a column that is gone.
    /// </summary>
    public const string ProfileSurfacesMove = """
        UPDATE ExecutionProfiles SET Surfaces = CASE
            WHEN lower(trim(Surface)) = 'none' THEN json_array()
            ELSE json_array(lower(trim(Surface))) END
        WHERE Surface IS NOT NULL AND trim(Surface) <> '';
        ALTER TABLE ExecutionProfiles DROP COLUMN Surface;
        """;

    /// <summary>
    /// Only profiles with a FallbackCatalog or FallbackModelId are touched; the rest keep
    /// FallbackSurfaces NULL. For the touched rows, a non-blank FallbackSurface becomes a
    /// one-element trimmed, lower-cased array, or an empty array for 'none'. With no old value, a
    /// NULL list becomes an array holding mcp, and an existing list is kept. FallbackSurface is
    /// then dropped, which makes this string single-pass.
    /// </summary>
    public const string ProfileFallbackSurfacesMove = """
        UPDATE ExecutionProfiles SET FallbackSurfaces = CASE
            WHEN FallbackSurface IS NOT NULL AND trim(FallbackSurface) <> '' THEN
                CASE WHEN lower(trim(FallbackSurface)) = 'none' THEN json_array()
                     ELSE json_array(lower(trim(FallbackSurface))) END
            WHEN FallbackSurfaces IS NULL THEN json_array('mcp')
            ELSE FallbackSurfaces END
        WHERE FallbackCatalog IS NOT NULL OR FallbackModelId IS NOT NULL;
        ALTER TABLE ExecutionProfiles DROP COLUMN FallbackSurface;
        """;

    /// <summary>
    /// Pairs with TurnSkillEvidenceAdd.
    /// </summary>
    public const int TurnSkillEvidenceVersion = 32;

    /// <summary>
    /// Nullable TurnLedger column. It is not among the version-21 rebuild's columns, so it is added
    /// to the rebuilt table.
    /// </summary>
    public const string TurnSkillEvidenceAdd =
        "ALTER TABLE TurnLedger ADD COLUMN SkillEvidence TEXT;";

    /// <summary>
    /// Shares its prefix with TurnAreaStampColumns, the three area column names listed near the end
    /// of the class.
    /// </summary>
    public const int TurnAreaStampVersion = 34;

    /// <summary>
    /// Pairs with TurnLaneSelectionAdd.
    /// </summary>
    public const int TurnLaneSelectionVersion = 35;

    /// <summary>
    /// Nullable TurnLedger column; existing turns read NULL.
    /// </summary>
    public const string TurnLaneSelectionAdd =
        "ALTER TABLE TurnLedger ADD COLUMN LaneSelection TEXT;";

    /// <summary>
    /// Shares its prefix with TurnUsageNoteCodeColumns, code and parameter names whose stem matches
    /// TurnLedger's free-text UsageNote.
    /// </summary>
    public const int TurnUsageNoteCodeVersion = 40;

    /// <summary>
    /// Pairs with TurnReturnSignals.
    /// </summary>
    public const int TurnReturnSignalsVersion = 45;

    /// <summary>
    /// IX_TurnReturnSignals_Unread orders each turn's signals by ReadAt, then Id. SQLite sorts NULL
    /// first in ascending order, so a turn's unread signals form the front of its run, in insertion
    /// order. KeyId is NOT NULL, so every signal records the key that wrote it.
    /// </summary>
    public const string TurnReturnSignals = """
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
        """;

    /// <summary>
    /// Pairs with TurnCoordinatorHandoffAdd.
    /// </summary>
    public const int TurnCoordinatorHandoffVersion = 47;

    /// <summary>
    /// Nullable TurnLedger column; existing turns read NULL.
    /// </summary>
    public const string TurnCoordinatorHandoffAdd =
        "ALTER TABLE TurnLedger ADD COLUMN CoordinatorHandoffs TEXT;";

    /// <summary>
    /// Pairs with TurnSummaryOutboxPending.
    /// </summary>
    public const int TurnSummaryOutboxPendingVersion = 48;

    /// <summary>
    /// Same shape as the SessionCostOutbox pending index: untried rows first, then oldest attempt,
    /// then EnqueuedAt, limited to unsent rows that are not dead-lettered. The WHERE names
    /// DeadLetteredAt, which ColumnAdditions lists for TurnSummaryOutbox, so that column must exist
    /// before this runs.
    /// </summary>
    public const string TurnSummaryOutboxPending = """
        CREATE INDEX IF NOT EXISTS IX_TurnSummaryOutbox_Pending
            ON TurnSummaryOutbox (LastAttemptAt IS NOT NULL, LastAttemptAt, EnqueuedAt)
            WHERE SentAt IS NULL AND DeadLetteredAt IS NULL;
        """;

    /// <summary>
    /// Declared without a string of its own. The create above uses IF NOT EXISTS, so executing it
    /// again leaves an index that already holds that name as it is.
    /// </summary>
    public const int TurnSummaryOutboxPendingReapplyVersion = 50;

    /// <summary>
    /// Pairs with PhaseResolutions.
    /// </summary>
    public const int PhaseResolutionsVersion = 51;

    /// <summary>
    /// Keyed by task and resolution phase, with IX_PhaseResolutions_Original to find resolutions
    /// from the original phase. ConflictedFiles is NOT NULL, so a clean apply stores an empty
    /// string rather than NULL. CarriedCommit and CarriedAt stay NULL until the resolution is
    /// carried.
    /// </summary>
    public const string PhaseResolutions = """
        CREATE TABLE IF NOT EXISTS PhaseResolutions (
            TaskNumber      INTEGER NOT NULL,
            ResolutionPhase INTEGER NOT NULL,
            Project         TEXT NOT NULL,
            OriginalPhase   INTEGER NOT NULL,
            OriginalCommit  TEXT NOT NULL,   -- orijinal fazin uygulanan commit'i (tam kimlik)
            BaseCommit      TEXT NOT NULL,   -- uygulamanin oturdugu main ucu
            WorktreePath    TEXT NOT NULL,   -- uygulamanin yapildigi serit agaci
            ConflictedFiles TEXT NOT NULL,   -- satir basina bir yol; bos = cakismasiz uygulandi
            AppliedAt       TEXT NOT NULL,
            CarriedCommit   TEXT,            -- NULL = cozum fazi henuz tasinmadi
            CarriedAt       TEXT,
            PRIMARY KEY (TaskNumber, ResolutionPhase)
        );
        CREATE INDEX IF NOT EXISTS IX_PhaseResolutions_Original ON PhaseResolutions (TaskNumber, OriginalPhase);
        """;

    /// <summary>
    /// Shares its prefix with SkillExclusionColumns, which spans LaneTrees and TurnLedger.
    /// </summary>
    public const int SkillExclusionVersion = 52;

    /// <summary>
    /// Pairs with WorkFolders.
    /// </summary>
    public const int WorkFoldersVersion = 8;

    /// <summary>
    /// UX_WorkFolders_Path makes Path unique, and because the column is NOCASE, two paths that
    /// differ only in case count as one folder. Later versions reshape this table: 11 and 24 move
    /// Project and Surface into JSON arrays, 16 adds SelectedScopes, and 28 recomputes it.
    /// </summary>
    public const string WorkFolders = """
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
        """;

    /// <summary>
    /// Pairs with CredentialSlots.
    /// </summary>
    public const int CredentialSlotsVersion = 9;

    /// <summary>
    /// Creates two NOCASE-keyed tables: one maps keys to profiles, the other holds per-slot
    /// delivery state. Every delivery column is nullable, so a slot can exist with only
    /// LaneSelected and UpdatedAt, which is exactly how version 10 writes it. RenewUnconfirmedAdd
    /// at version 12 extends CredentialSlots.
    /// </summary>
    public const string CredentialSlots = """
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
        """;

    /// <summary>
    /// Pairs with RoleParentSlots.
    /// </summary>
    public const int RoleParentSlotsVersion = 10;

    /// <summary>
    /// Folds per-project parent slots into per-role ones. For 'parent:acme:dev', substr(Slot, 8)
    /// skips the seven characters of 'parent:' to give 'acme:dev'; instr finds the colon at 5, and
    /// substr from 6 leaves 'dev', so the row maps to 'parent:dev'. Grouping by role takes the
    /// largest LaneSelected, with NULL counted as 0, and the latest UpdatedAt. WHERE true lets
    /// SQLite parse the following ON CONFLICT. The DELETE then removes the three-part slots; their
    /// profile, key and delivery columns are not carried over.
    /// </summary>
    public const string RoleParentSlots = """
        INSERT INTO CredentialSlots (Slot, LaneSelected, UpdatedAt)
            SELECT 'parent:' || substr(Rest, instr(Rest, ':') + 1), MAX(IFNULL(LaneSelected, 0)), MAX(UpdatedAt)
            FROM (SELECT substr(Slot, 8) AS Rest, LaneSelected, UpdatedAt FROM CredentialSlots WHERE Slot LIKE 'parent:%:%')
            WHERE true
            GROUP BY 1
            ON CONFLICT(Slot) DO UPDATE SET
                LaneSelected = MAX(IFNULL(LaneSelected, 0), excluded.LaneSelected),
                UpdatedAt = excluded.UpdatedAt;
        DELETE FROM CredentialSlots WHERE Slot LIKE 'parent:%:%';
        """;

    /// <summary>
    /// Pairs with WorkFolderProjectsAdd and WorkFolderProjectsMove.
    /// </summary>
    public const int WorkFolderProjectsVersion = 11;

    /// <summary>
    /// NOT NULL with an empty-array default; the move that follows fills it from Project.
    /// </summary>
    public const string WorkFolderProjectsAdd =
        "ALTER TABLE WorkFolders ADD COLUMN Projects TEXT NOT NULL DEFAULT '[]';";

    /// <summary>
    /// Every folder gets a one-element array of its trimmed, lower-cased Project, so ' Acme '
    /// becomes an array holding acme. Project was NOT NULL, so no row is left with an empty array.
    /// The DROP makes the string single-pass.
    /// </summary>
    public const string WorkFolderProjectsMove = """
        UPDATE WorkFolders SET Projects = json_array(lower(trim(Project)));
        ALTER TABLE WorkFolders DROP COLUMN Project;
        """;

    /// <summary>
    /// Pairs with RenewUnconfirmedAdd.
    /// </summary>
    public const int RenewUnconfirmedVersion = 12;

    /// <summary>
    /// Nullable CredentialSlots column; existing slots read NULL.
    /// </summary>
    public const string RenewUnconfirmedAdd =
        "ALTER TABLE CredentialSlots ADD COLUMN RenewUnconfirmedKeyId TEXT;";

    /// <summary>
    /// Pairs with WorkFolderSelectedScopesAdd.
    /// </summary>
    public const int WorkFolderSelectedScopesVersion = 16;

    /// <summary>
    /// Existing folders start with an empty JSON array. Version 28 later rewrites this list.
    /// </summary>
    public const string WorkFolderSelectedScopesAdd =
        "ALTER TABLE WorkFolders ADD COLUMN SelectedScopes TEXT NOT NULL DEFAULT '[]';";

    /// <summary>
    /// Pairs with WorkFolderKeyRequestedLifetimeAdd.
    /// </summary>
    public const int WorkFolderKeyRequestedLifetimeVersion = 17;

    /// <summary>
    /// Nullable, unlike PatLifetimeSeconds, which is NOT NULL. Existing folders read NULL.
    /// </summary>
    public const string WorkFolderKeyRequestedLifetimeAdd =
        "ALTER TABLE WorkFolders ADD COLUMN KeyRequestedLifetimeSeconds INTEGER;";

    /// <summary>
    /// Pairs with WorkFolderSurfacesAdd and WorkFolderSurfacesMove. WorkFolderCoordinatorWrittenAdd
    /// follows them without a version constant of its own.
    /// </summary>
    public const int WorkFolderSurfaceSetVersion = 24;

    /// <summary>
    /// The empty-array default is replaced for every row by the move below.
    /// </summary>
    public const string WorkFolderSurfacesAdd =
        "ALTER TABLE WorkFolders ADD COLUMN Surfaces TEXT NOT NULL DEFAULT '[]';";

    /// <summary>
    /// Unlike the version-30 profile move, there is no 'none' case and no NULL guard. Surface was
    /// NOT NULL, so each folder gets a one-element array of its trimmed, lower-cased value; 'MCP'
    /// gives an array holding mcp. Surface is then dropped.
    /// </summary>
    public const string WorkFolderSurfacesMove = """
        UPDATE WorkFolders SET Surfaces = json_array(lower(trim(Surface)));
        ALTER TABLE WorkFolders DROP COLUMN Surface;
        """;

    /// <summary>
    /// Nullable WorkFolders column; existing folders read NULL.
    /// </summary>
    public const string WorkFolderCoordinatorWrittenAdd =
        "ALTER TABLE WorkFolders ADD COLUMN CoordinatorWrittenAt TEXT;";

    /// <summary>
    /// Pairs with WorkFolderDerivedScopes.
    /// </summary>
    public const int WorkFolderDerivedScopesVersion = 28;

    /// <summary>
    /// Recomputes each folder's two derived scopes. The inner SELECT keeps every stored scope
    /// except the derived two, adds the sandbox scope when Surfaces contains sandbox, and adds the
    /// coordinate scope when CoordinatorMcp is non-zero. UNION removes duplicates, and ORDER BY
    /// sorts values before json_group_array builds the array. The {project} braces are literal
    /// text. Scopes x plus coordinate, Surfaces holding only mcp and CoordinatorMcp 0 give just x;
    /// with nothing left the result is []. A repeat yields the same list. Surfaces comes from
    /// version 24, which must precede.
    /// </summary>
    public const string WorkFolderDerivedScopes = """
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
        """;

    /// <summary>
    /// Pairs with WorkFolderKeyMintedAtAdd.
    /// </summary>
    public const int WorkFolderKeyMintedAtVersion = 29;

    /// <summary>
    /// Nullable; folders read NULL until a value is written.
    /// </summary>
    public const string WorkFolderKeyMintedAtAdd =
        "ALTER TABLE WorkFolders ADD COLUMN KeyMintedAt TEXT;";

    /// <summary>
    /// Shares its prefix with ModelDiscoveryReasonColumns, three reason column names; the list
    /// carries no table name.
    /// </summary>
    public const int ModelDiscoveryReasonVersion = 46;

    /// <summary>
    /// Shares its prefix with CredentialSlotExclusionColumns.
    /// </summary>
    public const int CredentialSlotExclusionVersion = 54;

    /// <summary>
    /// Holds two rebuilds as data. In each, the marker names a new-table column that the copy never
    /// reads from the old table. ProbeRegister's copy writes 'unknown' for Topology and Reasoning,
    /// so each old (ModelKey, Axis) row maps to exactly one row under the wider key. TurnLedger's
    /// copy writes the old TurnId into both DispatchId and TurnId, marks every row 'born' with a
    /// note and NULL BirthMeasuredAt, and leaves the usage, surface, slot, catalog, key and build
    /// columns NULL. Post SQL recreates the indexes that the dropped table took with it.
    /// </summary>
    public static readonly IReadOnlyList<TableRebuild> TableRebuilds =
    [
        new TableRebuild(
            "ProbeRegister",
            "Topology",
            """
            CREATE TABLE ProbeRegister_new (
                ModelKey        TEXT NOT NULL,
                Axis            TEXT NOT NULL,
                Topology        TEXT NOT NULL DEFAULT 'unknown',
                Reasoning       TEXT NOT NULL DEFAULT 'unknown',
                ResultClass     TEXT,
                ScoreText       TEXT,
                EvidenceRef     TEXT,
                KorNoktaKatkisi TEXT,
                Source          TEXT NOT NULL DEFAULT 'orchestrator',
                UpdatedAt       TEXT NOT NULL,
                PRIMARY KEY (ModelKey, Axis, Topology, Reasoning)
            );
            """,
            """
            INSERT INTO ProbeRegister_new
                (ModelKey, Axis, Topology, Reasoning, ResultClass, ScoreText, EvidenceRef, KorNoktaKatkisi, Source, UpdatedAt)
            SELECT ModelKey, Axis, 'unknown', 'unknown', ResultClass, ScoreText, EvidenceRef, KorNoktaKatkisi, Source, UpdatedAt
            FROM ProbeRegister;
            """,
            """
            DROP TABLE ProbeRegister;
            ALTER TABLE ProbeRegister_new RENAME TO ProbeRegister;
            CREATE INDEX IF NOT EXISTS IX_ProbeRegister_ModelKey ON ProbeRegister (ModelKey);
            """),
        new TableRebuild(
            "TurnLedger",
            "DispatchId",
            """
            CREATE TABLE TurnLedger_new (
                DispatchId         TEXT    NOT NULL PRIMARY KEY,
                TurnId             TEXT,
                SessionName        TEXT    NOT NULL,
                SessionId          TEXT,
                Project            TEXT    NOT NULL,
                TaskNumber         INTEGER NOT NULL,
                PhaseNumber        INTEGER NOT NULL,
                Lane               TEXT    NOT NULL,
                Target             TEXT    NOT NULL,
                Intent             TEXT    NOT NULL,
                WorktreePath       TEXT    NOT NULL,
                CounterpartAddress TEXT,
                CoordinatorAddress TEXT,
                CreatedAt          TEXT    NOT NULL,
                ClosedAt           TEXT,
                ExecutionProfile   TEXT,
                Model              TEXT,
                Effort             TEXT,
                ProfileSource      TEXT,
                ProfileEvidence    TEXT,
                TaskRef            TEXT,
                CoordinatorSessionId TEXT,
                BirthOutcome       TEXT    NOT NULL DEFAULT 'pending',
                BirthNote          TEXT,
                BirthMeasuredAt    TEXT,
                -- AIT-832 F2: kopyalanmaz, NULL dogar -- bu rebuild'e giren satir AIT-822 oncesidir ve olculmedi.
                -- Kolonlar burada OLMALI: ColumnAdditions rebuild'den ONCE kosar ve eksik kolonlu yeni tablo, bir
                -- sonraki acilisa kadar kullanim yazimini dusururdu.
                UsageStatus        TEXT,
                UsageNote          TEXT,
                UsageMeasuredAt    TEXT,
                -- AIT-858 F4: ayni sebep (ColumnAdditions rebuild'den ONCE kosar); kopyalanmaz, NULL dogar.
                Surface            TEXT,
                -- AIT-891 F2: ayni sebep; kopyalanmaz, NULL dogar.
                ProfileSlot        TEXT,
                FallbackReason     TEXT,
                -- AIT-891 F6: ayni sebep; kopyalanmaz, NULL dogar.
                Catalog            TEXT,
                LaunchMessage      TEXT,
                ExecutionFailure   TEXT,
                -- AIT-903 F1: ayni sebep; kopyalanmaz, NULL dogar.
                KeyId              TEXT,
                BuildJobId         TEXT
            );
            """,
            """
            INSERT INTO TurnLedger_new
                (DispatchId, TurnId, SessionName, SessionId, Project, TaskNumber, PhaseNumber, Lane, Target, Intent,
                 WorktreePath, CounterpartAddress, CoordinatorAddress, CreatedAt, ClosedAt,
                 ExecutionProfile, Model, Effort, ProfileSource, ProfileEvidence, TaskRef, CoordinatorSessionId,
                 BirthOutcome, BirthNote, BirthMeasuredAt)
            SELECT TurnId, TurnId, SessionName, SessionId, Project, TaskNumber, PhaseNumber, Lane, Target, Intent,
                 WorktreePath, CounterpartAddress, CoordinatorAddress, CreatedAt, ClosedAt,
                 ExecutionProfile, Model, Effort, ProfileSource, ProfileEvidence, TaskRef, CoordinatorSessionId,
                 'born', 'AIT-822 oncesi kayit: satir dogum dogrulandiktan SONRA yaziliyordu', NULL
            FROM TurnLedger;
            """,
            """
            DROP TABLE TurnLedger;
            ALTER TABLE TurnLedger_new RENAME TO TurnLedger;
            CREATE INDEX IF NOT EXISTS IX_TurnLedger_TaskPhase ON TurnLedger (TaskNumber, PhaseNumber);
            CREATE INDEX IF NOT EXISTS IX_TurnLedger_LaneOpen ON TurnLedger (Lane, ClosedAt);
            CREATE UNIQUE INDEX IF NOT EXISTS UX_TurnLedger_TurnId ON TurnLedger (TurnId) WHERE TurnId IS NOT NULL;
            """),
    ];

    /// <summary>
    /// Lists table, column and SQL type triples. Every entry is a bare TEXT or INTEGER with no NOT
    /// NULL or default, so an added column reads NULL on existing rows. TurnSummaryOutbox's
    /// Rejections and DeadLetteredAt come only from here, and the version-48 pending index depends
    /// on DeadLetteredAt.
    /// </summary>
    public static readonly IReadOnlyList<ColumnAddition> ColumnAdditions =
    [
        new ColumnAddition("DispatchThreads", "Pending", "TEXT"),
        new ColumnAddition("DispatchJobs", "Prompt", "TEXT"),
        new ColumnAddition("ProbeRuns", "Reasoning", "TEXT"),
        new ColumnAddition("ProbeRuns", "DispatchTopology", "TEXT"),
        new ColumnAddition("ProbeRegister", "DiskConfigHash", "TEXT"),
        new ColumnAddition("ProbeRegister", "ArchivedAt", "TEXT"),
        new ColumnAddition("ProbeRegister", "ArchiveReason", "TEXT"),
        new ColumnAddition("ProbeRegister", "SetCount", "INTEGER"),
        new ColumnAddition("ProbeRegister", "SourceRunSets", "TEXT"),
        new ColumnAddition("ProbeRegister", "Detail", "TEXT"),
        new ColumnAddition("ProbeRuns", "ContextLength", "INTEGER"),
        new ColumnAddition("ProbeRuns", "DeclaredContext", "INTEGER"),
        new ColumnAddition("ProbeRuns", "MaxOutput", "INTEGER"),
        new ColumnAddition("ProbeRuns", "SamplingDeclared", "TEXT"),
        new ColumnAddition("ProbeRuns", "Cases", "TEXT"),
        new ColumnAddition("ProbeRuns", "Kind", "TEXT"),
        new ColumnAddition("ProbeRuns", "SearchTop", "INTEGER"),
        new ColumnAddition("ProbeRuns", "SweepId", "TEXT"),
        new ColumnAddition("TurnLedger", "ExecutionProfile", "TEXT"),
        new ColumnAddition("TurnLedger", "Model", "TEXT"),
        new ColumnAddition("TurnLedger", "Effort", "TEXT"),
        new ColumnAddition("TurnLedger", "ProfileSource", "TEXT"),
        new ColumnAddition("TurnLedger", "ProfileEvidence", "TEXT"),
        new ColumnAddition("TurnLedger", "TaskRef", "TEXT"),
        new ColumnAddition("TurnLedger", "CoordinatorSessionId", "TEXT"),
        new ColumnAddition("TurnLedger", "UsageStatus", "TEXT"),
        new ColumnAddition("TurnLedger", "UsageNote", "TEXT"),
        new ColumnAddition("TurnLedger", "UsageMeasuredAt", "TEXT"),
        new ColumnAddition("TurnLedger", "Surface", "TEXT"),
        new ColumnAddition("ExecutionProfiles", "Surface", "TEXT"),
        new ColumnAddition("ExecutionProfiles", "FallbackCatalog", "TEXT"),
        new ColumnAddition("ExecutionProfiles", "FallbackModelId", "TEXT"),
        new ColumnAddition("ExecutionProfiles", "FallbackEffort", "TEXT"),
        new ColumnAddition("ExecutionProfiles", "FallbackSurface", "TEXT"),
        new ColumnAddition("TurnLedger", "ProfileSlot", "TEXT"),
        new ColumnAddition("TurnLedger", "FallbackReason", "TEXT"),
        new ColumnAddition("TurnLedger", "Catalog", "TEXT"),
        new ColumnAddition("TurnLedger", "LaunchMessage", "TEXT"),
        new ColumnAddition("TurnLedger", "ExecutionFailure", "TEXT"),
        new ColumnAddition("TurnLedger", "KeyId", "TEXT"),
        new ColumnAddition("TurnLedger", "BuildJobId", "TEXT"),
        new ColumnAddition("BuildJobs", "DispatchId", "TEXT"),
        new ColumnAddition("BuildJobs", "MeasurementKey", "TEXT"),
        new ColumnAddition("TurnSummaryOutbox", "Rejections", "INTEGER"),
        new ColumnAddition("TurnSummaryOutbox", "DeadLetteredAt", "TEXT"),
    ];

    /// <summary>
    /// Renames the stored value agent-runtime to sandbox in three columns, and the serialized
    /// AgentRuntime to Sandbox inside the DispatchJobs JSON. REPLACE matches only the compact
    /// spelling with no space after the colon, and the LIKE filter restricts each update to rows
    /// containing it. Each statement can run again: after one run no row matches its WHERE.
    /// </summary>
    public static readonly IReadOnlyList<string> ValueRenames =
    [
        "UPDATE ExecutionProfiles SET Surface = 'sandbox' WHERE Surface = 'agent-runtime';",
        "UPDATE ExecutionProfiles SET FallbackSurface = 'sandbox' WHERE FallbackSurface = 'agent-runtime';",
        "UPDATE TurnLedger SET Surface = 'sandbox' WHERE Surface = 'agent-runtime';",
        """
        UPDATE DispatchJobs SET Request = REPLACE(Request, '"surface":"AgentRuntime"', '"surface":"Sandbox"')
        WHERE Request LIKE '%"surface":"AgentRuntime"%';
        """,
        """
        UPDATE DispatchJobs SET Report = REPLACE(Report, '"surface":"AgentRuntime"', '"surface":"Sandbox"')
        WHERE Report LIKE '%"surface":"AgentRuntime"%';
        """,
    ];

    /// <summary>
    /// Bare column names; unlike ProbeTextCodeColumns, they carry no table or SQL type.
    /// </summary>
    public static readonly IReadOnlyList<string> DispatchJobErrorCodeColumns =
        ["ErrorCode", "ErrorParams"];

    /// <summary>
    /// Two bare column names, a code and its parameters.
    /// </summary>
    public static readonly IReadOnlyList<string> BuildRequestAbsenceCodeColumns =
        ["CoordinatorAbsenceCode", "CoordinatorAbsenceParams"];

    /// <summary>
    /// Three bare column names: a free-text reason plus its code and parameters.
    /// </summary>
    public static readonly IReadOnlyList<string> ModelDiscoveryReasonColumns =
        ["DiscoveryReason", "DiscoveryReasonCode", "DiscoveryReasonParams"];

    /// <summary>
    /// Eight table and column pairs with no SQL type. The three ProbeCampaigns entries must exist
    /// before the version-62 rebuild, whose copy names them.
    /// </summary>
    public static readonly IReadOnlyList<(string Table, string Column)> ProbeTextCodeColumns =
    [
        ("ProbeRuns", "ErrorCode"),
        ("ProbeRuns", "ErrorParams"),
        ("ProbeRuns", "WarningParts"),
        ("ProbeCampaigns", "StatusReasonCode"),
        ("ProbeCampaigns", "StatusReasonParams"),
        ("ProbeCampaigns", "StatusReasonParts"),
        ("ProbeEnvelopeProfiles", "NoteCode"),
        ("ProbeEnvelopeProfiles", "NoteParams"),
    ];

    /// <summary>
    /// Seven table and column pairs: six on ProbeRegister, giving score and detail each in code,
    /// params and parts form, and one on ProbeRunSteps.
    /// </summary>
    public static readonly IReadOnlyList<(string Table, string Column)> ProbeSuiteTextCodeColumns =
    [
        ("ProbeRegister", "ScoreCode"),
        ("ProbeRegister", "ScoreParams"),
        ("ProbeRegister", "ScoreParts"),
        ("ProbeRegister", "DetailCode"),
        ("ProbeRegister", "DetailParams"),
        ("ProbeRegister", "DetailParts"),
        ("ProbeRunSteps", "ReasonParts"),
    ];

    /// <summary>
    /// Three bare column names in the same code, params and parts form that the probe lists use.
    /// </summary>
    public static readonly IReadOnlyList<string> StoreMigrationDetailCodeColumns =
        ["DetailCode", "DetailParams", "DetailParts"];

    /// <summary>
    /// Three bare column names, typed as a string array like SkillExclusionColumns.
    /// </summary>
    public static readonly string[] TurnAreaStampColumns = ["AreaSource", "AreaKey", "AreaScope"];

    /// <summary>
    /// Two bare column names, a code and its parameters.
    /// </summary>
    public static readonly IReadOnlyList<string> TurnUsageNoteCodeColumns =
        ["UsageNoteCode", "UsageNoteParams"];

    /// <summary>
    /// Table and column pairs across two tables: LaneTrees gains a Stamp-prefixed column beside its
    /// other stamp columns, and TurnLedger gains a column of its own.
    /// </summary>
    public static readonly (string Table, string Column)[] SkillExclusionColumns =
    [
        ("LaneTrees", "StampExcludedSkills"),
        ("TurnLedger", "SkillExclusion"),
    ];

    /// <summary>
    /// Two bare column names, with no table or SQL type.
    /// </summary>
    public static readonly IReadOnlyList<string> CredentialSlotExclusionColumns =
        ["ExcludedProjects", "ExcludedAt"];

    /// <summary>
    /// Describes one table rebuild. Table names the table and MarkerColumn names a column of the
    /// new shape. The three SQL texts split the work into create, copy, and drop-rename-reindex, as
    /// both TableRebuilds entries show. As a record, two instances with equal fields compare equal.
    /// </summary>
    public sealed record TableRebuild(string Table, string MarkerColumn, string NewTableDdl, string CopySql, string PostSql);

    /// <summary>
    /// Describes one column addition as a table name, a column name and SQL type text, such as TEXT
    /// or INTEGER in ColumnAdditions.
    /// </summary>
    public sealed record ColumnAddition(string Table, string Column, string Type);
}
