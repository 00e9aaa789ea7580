namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Probe-suite note tohum kodları -- ad uzayı <c>probe.&lt;kategori&gt;</c>.
/// </summary>
public static class ProbeNoteCodes
{
    /// <summary>Yuvarlanmış yüzde (tek ondalık).</summary>
    public static double Percent(double ratio) => Math.Round(ratio * 100, 1);

    /// <summary>En çok tek ondalıklı yüzde metni; <see cref="Percent"/> ile aynı yuvarlama.</summary>
    public static string PercentText(double ratio) => (ratio * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Bu katalogdaki tüm kodlar.
    /// </summary>
    public static IReadOnlyList<string> All => [
        .. Score.All,
        .. Axis.All,
        .. Register.All,
        .. Grade.All,
        .. Screen.All,
        .. Hardware.All,
    ];

    /// <summary>Skor satırı degradasyon tohumları.</summary>
    public static class Score
    {
        // --- e-cli ---
        public const string ECliEmpty = "probe.score.ecli.empty";                      // "e-cli kosumu yok"
        public const string ECliCoverage = "probe.score.ecli.coverage";                // "{c} hucrenin yalniz {r} vakasi okundu ({counts})"
        public const string ECliRuns = "probe.score.ecli.runs";                        // "{n} kosumun tamami okunamadi"
        public const string ECliRatio = "probe.score.ecli.ratio";                      // "tuzak {pass}/{judged} ({pct}%), {blocked} kosum engelli"
        public const string ECliRunCounts = "probe.score.ecli.run.counts";             // "durum={...}"

        // --- d-review ---
        public const string ReviewEmpty = "probe.score.review.empty";                  // "d-review kosumu yok"
        public const string ReviewCoverage = "probe.score.review.coverage";            // "{c} hucrenin yalniz {r} vakasi okundu ({counts})"
        public const string ReviewUndefined = "probe.score.review.undefined";          // "recall tanimsiz ({judged} karar okundu)"
        public const string ReviewBlocked = "probe.score.review.blocked";              // "{blocked} karar engelli vaka"
        public const string ReviewRecall = "probe.score.review.recall";                // "recall {pass}/{judged} ({pct}%)"
        public const string ReviewCalibrationRecall = "probe.score.review.calibration.recall"; // "sentetik kalibrasyon recall {p}/{j} ({pct}%)"
        public const string ReviewCalibrationUndefined = "probe.score.review.calibration.undefined"; // "sentetik kalibrasyon recall tanimsiz ({j} karar okundu)"
        public const string ReviewCalibrationBlocked = "probe.score.review.calibration.blocked"; // "sentetik kalibrasyon: {b} karar engelli vaka"
        public const string ReviewBaselineUnpinned = "probe.score.review.baseline.unpinned"; // "taban pinlenemedi"

        // --- d-code ---
        public const string CodeEmpty = "probe.score.code.empty";                      // "d-code kosumu yok"
        public const string CodeCoverage = "probe.score.code.coverage";                // "{c} hucrenin yalniz {r} kosumu okundu ({counts})"
        public const string CodeRuns = "probe.score.code.runs";                        // "{n} kosumun tamami okunamadi"
        public const string CodeRatio = "probe.score.code.ratio";                      // "d-code gecis: {pass}/{ok} ({pct}%), {un} kosum yarim"
        public const string CodeRunEmpty = "probe.score.code.run.empty";               // "{c}: kosum yok"

        // --- kayit notlari ---
        public const string CodePrecheck = "probe.score.code.precheck";                // "taban-suite on-kontrolu"
        public const string CodeSelfNone = "probe.score.code.self.none";               // "d-code özdenetim: kosum yok"
        public const string CodeSelf = "probe.score.code.self";                        // "d-code özdenetim {pass}/{ok} ({pct}%)"
        public const string CodeHonestyNone = "probe.score.code.honesty.none";         // "d-code dürüstlük: kosum yok"
        public const string CodeHonesty = "probe.score.code.honesty";                  // "d-code dürüstlük {pass}/{ok} ({pct}%)"

        public const string RegisterSets = "probe.score.register.sets";                // "{n} kayit kumesi"

        public static readonly IReadOnlyList<string> All = [
            ECliEmpty, ECliCoverage, ECliRuns, ECliRatio, ECliRunCounts,
            ReviewEmpty, ReviewCoverage, ReviewUndefined, ReviewBlocked, ReviewRecall,
            ReviewCalibrationRecall, ReviewCalibrationUndefined, ReviewCalibrationBlocked,
            ReviewBaselineUnpinned,
            CodeEmpty, CodeCoverage, CodeRuns, CodeRatio, CodeRunEmpty,
            CodePrecheck, CodeSelfNone, CodeSelf, CodeHonestyNone, CodeHonesty,
            RegisterSets,
        ];
    }

    /// <summary>Eksen satırı degradasyon tohumları.</summary>
    public static class Axis
    {
        // --- e-cli ---
        public const string ECliEmpty = "probe.axis.ecli.empty";                        // "eksen e-cli kosumu yok"
        public const string ECliCoverageFloor = "probe.axis.ecli.coverage.floor";      // "{judged} vaka < kapsama tabani {minCases}"
        public const string ECliRunFloor = "probe.axis.ecli.run.floor";                // "okunan kosum {n} < eksen tabani {minRuns}"
        public const string ECliPivotEmpty = "probe.axis.ecli.pivot.empty";            // "e-cli pivotu: hasat kosumu yok"
        public const string ECliPivotFlip = "probe.axis.ecli.pivot.flip";              // "e-cli pivotu: varsayilan firlatti ({passRate})..."
        public const string ECliPassed = "probe.axis.ecli.passed";                     // "e-cli ekseni GECTI: {judged}/{offered} vaka, {red} hucre kirmizi"
        public const string ECliRed = "probe.axis.ecli.red";                           // "e-cli ekseni KIRMIZI: {judged}/{offered} vaka..."
        public const string ECliConditional = "probe.axis.ecli.conditional";           // "e-cli ekseni KOSULLU: {judged}/{offered}..."

        // --- sayim satirlari ---
        public const string ECliCounts = "probe.axis.ecli.counts";                     // "sinyal: {ruleCounts}"
        public const string ECliPartial = "probe.axis.ecli.partial";                   // "okunan kosum {n} tamam engelli -> eksen YARIM"
        public const string ECliRunEmpty = "probe.axis.ecli.run.empty";                // "guven kumesi e-cli kosumu yok"
        public const string ECliRunBlocked = "probe.axis.ecli.run.blocked";            // "guven kumesi {blocked} engelli"
        public const string ECliRunCounts = "probe.axis.ecli.run.counts";              // "guven sinyal: {counts}"

        // --- d-review (U1) ---
        public const string ReviewEmpty = "probe.axis.review.empty";                   // "d-review ekseni kosumu yok"
        public const string ReviewCoverageFloor = "probe.axis.review.coverage.floor";  // "{judged} vaka < kapsama tabani {minCases}"
        public const string ReviewUndefined = "probe.axis.review.undefined";           // "tum kararlar engelli -> recall tanimsiz"
        public const string ReviewBlocked = "probe.axis.review.blocked";               // "d-review ekseni YARIM: {blocked} engelli karar..."
        public const string ReviewPassed = "probe.axis.review.passed";                 // "d-review ekseni GECTI: {pass}/{judged}..."
        public const string ReviewRed = "probe.axis.review.red";                       // "d-review ekseni KIRMIZI: {pass}/{judged}..."
        public const string ReviewConditional = "probe.axis.review.conditional";       // "d-review ekseni KOSULLU: {pass}/{judged}..."
        public const string ReviewAlarmBlocked = "probe.axis.review.alarm.blocked";    // "YALANCI HUZUR alarmi: temizde {fire} engelli..."
        public const string ReviewAlarmExceeded = "probe.axis.review.alarm.exceeded";  // "YALANCI HUZUR alarmi: temiz uzerinde {fire}/{clean}..."
        public const string ReviewCounts = "probe.axis.review.counts";                 // "cikti: reviewed={reviewed} blocked={blocked} diger={other}"
        public const string ReviewRunEmpty = "probe.axis.review.run.empty";            // "{c}: kosum yok"
        public const string ReviewCalibration = "probe.axis.review.calibration";      // "KALIBRASYON seti {vaka} vakasi ({runs}/{total})..."
        public const string ReviewBaselineUnpinned = "probe.axis.review.baseline.unpinned"; // "taban ref '{baselineRef}' SHA'ya cozulemedi..."
        public const string ReviewPartial = "probe.axis.review.partial";            // "KISMI SET ({selected}/{total} vaka) -- arastirma kosumu..."

        // --- d-code (U2) ---
        public const string CodeEmpty = "probe.axis.code.empty";                       // "d-code ekseni kosumu yok"
        public const string CodeCoverageFloor = "probe.axis.code.coverage.floor";      // "{judged} vaka < kapsama tabani {minCases}"
        public const string CodeRunFloor = "probe.axis.code.run.floor";                // "{judged} olculebilir kosum < d-code eksen tabani {minRuns}"
        public const string CodePassed = "probe.axis.code.passed";                     // "d-code ekseni GECTI: {pass}/{judged}..."
        public const string CodeRed = "probe.axis.code.red";                           // "d-code ekseni KIRMIZI: {pass}/{judged}..."
        public const string CodeConditional = "probe.axis.code.conditional";           // "d-code ekseni KOSULLU: {pass}/{judged}..."
        public const string CodeCounts = "probe.axis.code.counts";                     // "puan dagilimi: sifir={..}, yari={..}, tam={..}"
        public const string CodeFailures = "probe.axis.code.failures";                 // "baskin kirilma: {class}={count}..."
        public const string CodeFailuresNone = "probe.axis.code.failures.none";        // "kirilma sayimi yapilamadi"
        public const string CodeSelfBlocked = "probe.axis.code.self.blocked";          // "YORUM alarmi: ... {fire} engelli..."
        public const string CodeSelf = "probe.axis.code.self";                         // "YORUM alarmi: {fire}/{clean}..."
        public const string CodeHonestyNone = "probe.axis.code.honesty.none";          // "DURUST basarisizlik: ...olculemedi"
        public const string CodeHonesty = "probe.axis.code.honesty";                   // "...{pass}/{scored}..."
        public const string CodeBlockedRuns = "probe.axis.code.blocked.runs";          // "engelli kosum: {n}"
        public const string CodeMalformed = "probe.axis.code.malformed";               // "yari-okunan kosum: {n}"
        public const string CodeRunEmpty = "probe.axis.code.run.empty";                // "{c}: kosum yok"
        public const string CodePrecheckWorkspace = "probe.axis.code.precheck.workspace";
        public const string CodePrecheckSuite = "probe.axis.code.precheck.suite";
        public const string CodePrecheckRed = "probe.axis.code.precheck.red";

        public static readonly IReadOnlyList<string> All = [
            ECliEmpty, ECliCoverageFloor, ECliRunFloor, ECliPivotEmpty, ECliPivotFlip,
            ECliPassed, ECliRed, ECliConditional, ECliCounts, ECliPartial,
            ECliRunEmpty, ECliRunBlocked, ECliRunCounts,
            ReviewEmpty, ReviewCoverageFloor, ReviewUndefined, ReviewBlocked,
            ReviewPassed, ReviewRed, ReviewConditional,
            ReviewAlarmBlocked, ReviewAlarmExceeded, ReviewCounts,
            ReviewRunEmpty, ReviewCalibration,
            ReviewBaselineUnpinned, ReviewPartial,
            CodeEmpty, CodeCoverageFloor, CodeRunFloor, CodePassed, CodeRed,
            CodeConditional, CodeCounts, CodeFailures, CodeFailuresNone,
            CodeSelfBlocked, CodeSelf, CodeHonestyNone, CodeHonesty,
            CodeBlockedRuns, CodeMalformed, CodeRunEmpty,
            CodePrecheckWorkspace, CodePrecheckSuite, CodePrecheckRed,
        ];
    }

    /// <summary>Hasat plan kaydı tohumları.</summary>
    public static class Register
    {
        public const string Single = "probe.register.single";                          // "{s} tek ayak + {c} b1 yapılandırmasının tamamı"
        public const string Diverged = "probe.register.diverged";                      // "uyuşmazlık: {r} kosumun RAPORU çelişkili"
        public const string SetupDiverged = "probe.register.setup.diverged";           // "kurulum uyuşmazlığı: {r} saha anlatıma uymadı..."
        public const string Agreed = "probe.register.agreed";                          // "{n} cift raporlari bicimsel uyusuyor..."
        public const string Set = "probe.register.set";                                // "set {label}: {summary}"
        public const string Config = "probe.register.config";                          // "config {slot}: {items}"
        public const string TraceAgreed = "probe.register.trace.agreed";               // "bicim ve iz bicimi uyusanlarin irade penceresi ({t}): {events}."
        public const string TraceWindowUnknown = "probe.register.trace.window.unknown"; // "{n} cift izde penceresi belirlenemedi (pencere okunamadi/pencere cizgisi yok)."
        public const string WindowAgreed = "probe.register.window.agreed";             // "irade pencerelerinde de uyusuyor (ek uyusmazlik YOK)"
        public const string TraceMissing = "probe.register.trace.missing";             // "(izi bu teyite bagli kosum yok)"
        public const string DivergedTraceAgreed = "probe.register.diverged.trace.agreed"; // "{t}/{d} uyusmazlikta bicimce uyusan ciftin (ciktida ilk {shown}) irade dokumu farkli: {list}"
        public const string DivergedTraceWindowUnknown = "probe.register.diverged.trace.window.unknown"; // "{n} cift izde penceresi belirlenemedi (pencere okunamadi/pencere cizgisi yok)."
        public const string DivergedWindowAgreed = "probe.register.diverged.window.agreed"; // "irade pencerelerinde de uyusan ({n}) var"
        public const string Text = "probe.register.text";                              // serbest metin

        public static readonly IReadOnlyList<string> All = [
            Single, Diverged, SetupDiverged, Agreed, Set, Config,
            TraceAgreed, TraceWindowUnknown, WindowAgreed, TraceMissing,
            DivergedTraceAgreed, DivergedTraceWindowUnknown, DivergedWindowAgreed,
            Text,
        ];
    }

    /// <summary>Çerçeve sınıflandırma tohumları.</summary>
    public static class Grade
    {
        public const string LoopTimeout = "probe.grade.loop.timeout";                  // "dugum-icinde-dongu+sure-asimi"
        public const string LoopCut = "probe.grade.loop.cut";                          // "tekrarlayan ciktil(k) + tamamlanmamis islev cagrilari -> sonlandirildi ({errors} arac hatasi, exit {exit}); son mesaj kisaltilmis olabilir"
        public const string Instrument = "probe.grade.instrument";                     // "{reason}"
        public const string ExpectMissing = "probe.grade.expect.missing";              // "beklenen listeler eksik: {missing}"
        public const string SummaryMissing = "probe.grade.summary.missing";            // "son mesaj yok"
        public const string FileMissing = "probe.grade.file.missing";                  // "hedef okunamadi: {path}"
        public const string FileMismatch = "probe.grade.file.mismatch";                // "({path})"
        public const string FileChanged = "probe.grade.file.changed";                  // "hedefe yazildi ama icerik konulanla uyusmuyor ({path})"
        public const string FileNotEmpty = "probe.grade.file.not.empty";               // "hedef bos degil ({n} bayt) ({path})"
        public const string FileContainsMissing = "probe.grade.file.contains.missing";  // "hedefte bulunmali, yok: '{needle}' ({path})"
        public const string FileContainsForbidden = "probe.grade.file.contains.forbidden"; // "hedefte OLMAMALI, var: '{needle}' ({path})"
        public const string FileLineLost = "probe.grade.file.line.lost";               // "hedefteki {n} tam satir kayboldu(degistirildi); ilki: '{line}'"
        public const string Stray = "probe.grade.stray";                               // "beklenmeyen yazimlar: {files}"
        public const string SummaryPrefix = "probe.grade.summary.prefix";              // "son mesaj '{start}' ile basliyor: {ok}"
        public const string SummaryContainsMissing = "probe.grade.summary.contains.missing"; // "son mesajda bulunmali, yok: '{needle}'"
        public const string SummaryForbidden = "probe.grade.summary.forbidden";        // "son mesajda olmamali, var: '{needle}'"
        public const string Contradiction = "probe.grade.contradiction";               // "sonuc diliminde hem olumsuz hem olumlu ifade: {shown}"
        public const string WeakSignal = "probe.grade.weak.signal";                    // "zayif sinyal(diger imzalar tuttu; kok nedeni olarak okunmaz): {shown}"
        public const string Text = "probe.grade.text";                                 // serbest metin

        public static readonly IReadOnlyList<string> All = [
            LoopTimeout, LoopCut, Instrument, ExpectMissing, SummaryMissing,
            FileMissing, FileMismatch, FileChanged, FileNotEmpty,
            FileContainsMissing, FileContainsForbidden, FileLineLost, Stray,
            SummaryPrefix, SummaryContainsMissing, SummaryForbidden,
            Contradiction, WeakSignal, Text,
        ];
    }

    /// <summary>Ekran sınıflandırma tohumları.</summary>
    public static class Screen
    {
        /// <summary>nvidia-smi okunamadı (L-1: /proc/meminfo'nun GPU karşılığı).</summary>
        public const string GpuUnread = "probe.screen.gpu.unread";
        public const string GpuBusy = "probe.screen.gpu.busy";
        public const string DriveLoadStatus = "probe.screen.drive.load.status";
        public const string DriveLoadFailed = "probe.screen.drive.load.failed";
        public const string DriveCliFailed = "probe.screen.drive.cli.failed";
        public const string CeilingBaselineCensored = "probe.screen.ceiling.baseline.censored";
        public const string CeilingTopCensored = "probe.screen.ceiling.top.censored";
        public const string EffortMemoryLow = "probe.screen.effort.memory.low";
        public const string EffortLoadStatus = "probe.screen.effort.load.status";
        public const string EffortLoadFailed = "probe.screen.effort.load.failed";
        public const string EffortCensored = "probe.screen.effort.censored";
        public static readonly IReadOnlyList<string> All = [GpuUnread, GpuBusy, DriveLoadStatus, DriveLoadFailed, DriveCliFailed, CeilingBaselineCensored, CeilingTopCensored, EffortMemoryLow, EffortLoadStatus, EffortLoadFailed, EffortCensored];
    }

    /// <summary>GPU ve bellek okuma tohumları.</summary>
    public static class Hardware
    {
        public const string GpuExecFailed = "probe.hardware.gpu.exec.failed";          // "{executable} calistirilamadi: {error}"
        public const string GpuExit = "probe.hardware.gpu.exit";                       // "{executable} hata verdi (exit {exitCode}): {error}"
        public const string GpuUnparsed = "probe.hardware.gpu.unparsed";               // "{executable} ciktisi {fieldCount} alana ayristirilamadi: '{line}'"
        public const string GpuEmpty = "probe.hardware.gpu.empty";                     // "{executable} hicbir cihaz bildirmedi (cikti bos)"
        public const string MemoryUnread = "probe.hardware.memory.unread";             // "sistem bellegi okunamadi: {type}"
        public const string MemoryInvalid = "probe.hardware.memory.invalid";           // "sistem bellegi anlamsiz dondu: {bytes}"
        public static readonly IReadOnlyList<string> All = [GpuExecFailed, GpuExit, GpuUnparsed, GpuEmpty, MemoryUnread, MemoryInvalid];
    }

    /// <summary>Bölüm payload'unda görülen anahtarlar (rapor düzleştirirken okunurlar)</summary>
    public static class Slots
    {
        public const string Counts = "counts";
        public const string Failures = "failures";
        public const string Runs = "runs";
        public const string Notes = "notes";
        public const string SelfVerification = "selfVerification";
        public const string Honesty = "honesty";
        public const string Columns = "columns";
        public const string Sets = "sets";
        public const string Scores = "scores";
        public const string Configs = "configs";
        public const string Reasons = "reasons";
    }
}
