/*
 * Command-line entry: Main lowercases the first argument and passes all arguments, command name
 * included, to that command's handler, whose return value becomes the exit code. The run commands
 * ecli and dreview-cli load a scenario, gate on a CLI health check, record the local LM Studio
 * environment unless in frontier mode, then run and grade. ecli-grade regrades stored runs without
 * any model call. The derive commands turn run-set directories into reconciled cells written
 * through the shared WriteBackfill, and usage-scan reports token usage from stored transcripts.
 * The handlers here return 0 on success, 1 on input errors and 2 for blocked or ungradable runs.
 */
using System.Text.Json;
using PriroTec.AgentCli;
using PriroTec.LmStudio;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Cli;
using PriroTec.ProbeSuite.Orchestration.Code;
using PriroTec.ProbeSuite.Orchestration.Fixtures;
using PriroTec.ProbeSuite.Orchestration.Review;
using PriroTec.ProbeSuite.Process;

/// <summary>
/// probe-suite komut satiri: hedef kosumlari -> kayit + notlama + turetim.
/// Review kapisi yalniz dreview-cli yolundan kosar.
/// </summary>
internal class Program
{
    /// <summary>
    /// Dispatch looks only at the first argument. The shown handlers read their own flags from
    /// index 1 onward.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // The list pattern matches exactly one element, so '-h' followed by more arguments is not
        // treated as help: it reaches the switch and is reported as an unknown command with exit
        // code 1.
        if (args.Length == 0 || args is ["-h" or "--help"])
        {
            PrintUsage();
            return 0;
        }

        // Only the command name is case-insensitive, so 'ECLI' works. Flag names inside the
        // handlers are compared exactly.
        var command = args[0].ToLowerInvariant();
        return command switch
        {
            "ecli" => await RunECliAsync(ParseECliArgs(args)),
            "ecli-grade" => RunECliGrade(args),
            "ecli-derive" => RunECliDerive(args),
            "dreview-cli" => await RunReviewCliAsync(args),
            "dreview-cli-derive" => RunReviewCliDerive(args),
            "ccode-derive" => RunCCodeDerive(args),
            "usage-scan" => RunUsageScan(args),
            "fixtures-pack" => ProbeFixturePackCommand.Run(args),
            _ => Unknown(command),
        };
    }

    /// <summary>
    /// Prints the full command reference to standard output. Both the help path and Unknown call
    /// it.
    /// </summary>
    internal static void PrintUsage()
    {
        // The closing quotes of this raw string literal sit at column zero, so no indentation is
        // stripped and every line prints exactly as written.
        Console.WriteLine("""
probe-suite -- aday degerlendirme runbook orchestrator (T#847, T#858)

Kullanim:
  probe-suite ecli --model KEY [secenekler]

AIT-714 F5 -- `cert` komutu EMEKLI. Sertifikaladigi sey "orchestrator sarmalayici ==
referans harness kosumu" idi (T#847); A kolu F3'te in-process'e gecince o karsilastirma
olcum yapmayan bir yolu dogrulamaya basladi. probe-harness ile birlikte kalkti
(karar decision/design/probe-harness-dispozisyonu K4).

ecli -- E-CLI (yol kapisi) kolu, claude CLI subprocess (T#858):
  --model KEY        LM Studio model anahtari (ZORUNLU)
  --traps R1,R2      Kosulacak tuzaklar (varsayilan: senaryodaki hepsi)
  --repeat N         Tuzak basina tekrar (varsayilan: senaryodaki certification.repeats)
  --out DIR          Kosum kayitlari (varsayilan: client/conductor/probe-suite/cli-out)
  --run-id ID        Kosum kumesi etiketi (varsayilan: zaman damgasi + model)
  --base-url URL     ANTHROPIC_BASE_URL (varsayilan: conductor normalize katmani :5100)
  --lmstudio-url URL LM Studio API -- efektif config buradan okunur
                     (varsayilan: http://localhost:1234). --base-url ile AYNI DEGIL.
  --arm NAME         Kol etiketi, A/B icin (varsayilan: orchestrator)
  --timeout MIN      Kosum basina ust sinir (varsayilan 5)
  --scenario PATH    Senaryo dosyasi (varsayilan: build ciktisi Scenarios/e-cli-traps.json)
  --health-timeout S Kume oncesi CLI saglik kontrolunde init siniri, saniye (varsayilan 60).
                     Kontrol kirmiziysa kume baslamaz, cikis kodu 2
  --frontier         R9 frontier referans kosumu: ANTHROPIC_BASE_URL/AUTH_TOKEN export
                     EDILMEZ (CLI operatorun frontier kimligine duser), yerel preflight ve
                     env.json ATLANIR. Ayni enstruman, tek fark ozne + kimlik yolu -- review
                     kolunun --frontier'inin E-CLI karsiligi (parite: KB
                     measurement.path-parity-must-be-declared). Kalibrasyon kosumudur: aday
                     hucresi URETMEZ. --base-url ile birlikte verilemez

  LM Studio yukleme/bosaltma bu komutun ISI DEGILDIR -- model zaten yuklu olmali
  (E-CLI kolu CLI'yi olcer; yukleme kapisi REST kolundadir).

  Notlama: her kosum senaryo dosyasindaki `expect` blokuna gore notlanir (grade.json).
  Sonuc siniflari Pass / Fail / Borderline (celisik sinyal) / Ungradable (timeout,
  bozuk tool-protokolu, ozet yok). Cikis kodu 2 = notlanamayan kosum VAR; FAIL tek
  basina cikis kodunu bozmaz (FAIL gecerli bir olcumdur).

AIT-875 F1 -- `dreview`, `dreview-grade`, `dreview-derive` EMEKLI. Canned review on-eleme
probu (tavan/review) hic model elemedi ve duz API uretim yolunu temsil etmiyordu; eksen
emekli, yurutucusu ve run-review-probe.ps1 kalkti. Review kapisi yalniz dreview-cli'dir.

dreview-cli -- REVIEW KABILIYET KAPISI, uretim (CLI) konfigurasyonu (AIT-645 F3):
  --model KEY        LM Studio model anahtari (ZORUNLU)
  --repo-root PATH   Worktree'nin turetildigi repo koku (varsayilan: otomatik cozum)
  --cases A,B        Yalniz secili vakalar -- KISMI SET hucre uretmez (arastirma kosumu)
  --run-id ID        Kume etiketi (varsayilan: zaman damgasi + model)
  --out DIR          Kosum kayitlari (varsayilan: client/conductor/probe-suite/dreview-cli-out, gitignore)
  --scenario PATH    CLI teslim senaryosu (varsayilan: Scenarios/d-review-cli.json)
  --cases-scenario P Yer-gercegi (varsayilan: Scenarios/d-review-cases.json -- tek SSoT)
  --base-url URL     ANTHROPIC_BASE_URL (varsayilan: conductor normalize katmani :5100)
  --lmstudio-url URL LM Studio API -- efektif config buradan okunur (--base-url ile AYNI DEGIL)
  --claude-path P    WSL icindeki claude CLI yolu (varsayilan: claude)
  --timeout MIN      Vaka basina ust sinir (varsayilan 30)
  --health-timeout S Kume oncesi CLI saglik kontrolunde init siniri, saniye (varsayilan 60).
                     Kontrol kirmiziysa kume baslamaz, cikis kodu 2
  --baseline-ref REF Senaryonun pinli tabanini OVERRIDE eder (bilincli sapma; kayda duser --
                     uygulanabilirlik garantisi senaryodan alinmaz)
  --frontier         R9 frontier referans kosumu: ANTHROPIC_BASE_URL/AUTH_TOKEN export
                     EDILMEZ, CLI operatorun frontier kimligine duser. AYNI enstruman, tek
                     fark ozne + kimlik yolu (runbook R9); sonuc aday hucresi URETMEZ
  --declared-context N  CLAUDE_CODE_MAX_CONTEXT_TOKENS export edilir -- CLI kompaksiyonu
                     gercek pencereye gore calisir (karar local-cli-baglam-yonetimi K1;
                     politika: declared < efektif ctx, guard payli). Frontier'da verilmez
  --max-output N     CLAUDE_CODE_MAX_OUTPUT_TOKENS export edilir (CLI varsayilani 32000).
                     Cikti rezervi baglam penceresinden DUSULUR: calisma alani ~ deklare -
                     rezerv. Rezervi kucultmek kompaksiyon sikligini ve thrash kesici
                     (rapid_refill_breaker) riskini dusurur; COK kucultmek ters teper
                     (reasoning butceyi yerse VERDICT-YOK). Deger KANARYA ile secilir
  --sampling METIN   Operator-BEYANLI ornekleme ayari (orn. "temp=0.6 top_k=20 top_p=0.95
                     min_p=off repeat_penalty=off"). env.json'a 'beyan' kanit derecesiyle
                     duser -- enstruman LM Studio UI degerlerini OKUYAMIYOR, beyan sessizligin
                     alternatifidir. Modeller-arasi kiyasta ZORUNLU sayilmali
  --note METIN       Kirlenmis kosul beyani -- kayda yazilir (protokol md. 10)

  Kaynak karar: decision/design/review-kapisi-nerede-olculur -- kapi BU teslimde kosar.
  Vaka diff'i senaryonun PINLI tabanindan acilan worktree'ye uygulanir (apply merdiveni:
  plain -> ignore-whitespace); model diff'i arac yuzeyinden KENDISI toplar (salt-okunur
  yuzey). Model ZATEN YUKLU olmali (yukleme kapisi REST'te).

  coverageFloor OLCUM-TURETIMLI ve F5'e kadar dondurulmemis: kosumlar KALIBRASYON kosumudur,
  sinif yayimlanmaz (grade kaydinda gorunur). Cikis kodu 2 = enstruman engeli (KOSULAMADI).

dreview-cli-derive -- review-CLI kosum kumelerinden register backfill yuku turetir (AIT-645 F4):
  --dir DIR          Kosum kumesi dizini (tekrarlanabilir; her DIZIN bir kume --
                     icinde review-cli-grade.json + env.json)
  --out PATH         Backfill JSON (varsayilan: client/conductor/probe-suite/derive-out/, gitignore)
  --evidence-ref REF KALICI kanit kaydi (record/evidence/...); yerel dizin kanit SAYILMAZ
  --scenario PATH    CLI teslim senaryosu (varsayilan: Scenarios/d-review-cli.json)

  Hucreler review KAPISINA (kabiliyet/review, cli-curate) yazilir. Kismi-set (partialSet) ve pipeline-disi
  (rubrik/set uyusmayan) kumeler hucre URETMEZ. Kume uzlastirmasi ortak tiple uygulanir;
  coverageFloor dondurulmemisken siniflar OLCULDU/kalibrasyon duzeyinde kalir.

usage-scan -- kosum kayitlarinin RETROSPEKTIF usage taramasi (AIT-648 F2, karar K2):
  --dir DIR          Taranacak dizin (tekrarlanabilir; kume dizini veya kolun out koku --
                     stdout.txt/stdout.jsonl tasiyan her alt dizin bir kosumdur)
  --window N         Backend penceresi -- asim bu degere gore sayilir (orn. 32768;
                     verilmezse yalniz tepe/medyan raporlanir)
  --out PATH         JSON rapor (opsiyonel; kosum kayitlarina DOKUNULMAZ)

  Tur-basi girdi = assistant olayinin usage toplami (input + cache_creation + cache_read;
  mesaj basina TEK nokta). Eski kayitlar tarihlerinin urunudur -- tarama onlari NITELER,
  yeniden notlamaz; C-CLI/E-CLI hucre gecerlilik sorusu bu raporla adiyla sorulur.

ccode-derive -- C-CLI kosum kumelerinden register backfill yuku turetir:
  --dir DIR          Kosum kumesi dizini (tekrarlanabilir; her DIZIN bir kume)
  --out PATH         Backfill JSON (varsayilan: client/conductor/probe-suite/derive-out/, gitignore)
  --evidence-ref REF KALICI kanit kaydi (record/evidence/...); yerel dizin kanit SAYILMAZ

  Kume birimi DIZINDIR: bir C kumesi gorev x tekrar matrisidir (CodeRunRecordStore.Discover
  dizin icinde gezer).

  Kume uzlastirmasi (T#863 K3) ortak tiple uygulanir: rol katmanina tasinan sinif IKI
  BAGIMSIZ kumenin ayni sinifi vermesini ister; tek kume veya ayrisik kume OLCULDU'ya duser. C'de bu ozellikle onemli: kosum-ANI hucresi
  (REST yolu, Source=orchestrator) TEK kosumdan gelir ve yayimlanmis hucre gibi GORUNUR --
  iki-kume sarti yalniz bu komutun urettigi hucrede denetlenebilir.

fixtures-pack -- olcum fikstur paketini uretir ve dogrular (AIT-1858 F3; release/publish.sh kosar):
  --out DIR          Paket dizini (ZORUNLU; bos, yok ya da onceki paket olmali -- yeniden yazilir)
  --repo-root PATH   Repo koku (varsayilan: otomatik cozum)
  --revision REV     Senaryo ve kriterlerin okundugu commit (varsayilan: HEAD)

  Senaryo ve kriter dosyalari REV'den, kod tabani arsivi senaryonun baselineRef commit'inden
  uretilir (klon tam gecmisi tasimali). baselineRef'te olmayan cone yolu atlanir ve adlanir.
  Paket uretimden sonra senaryolara karsi dogrulanir; ihlal varsa cikis kodu 1.

AIT-875 F2 -- `edisiplin-derive` EMEKLI. girdi/disiplin ekseni AIT-714 K3'te emekli oldu ve
p6 kaydi ureten kosucu probe-harness ile kalkti; turetici yeni kume alamaz. Tarihsel hucreler
register'da kalir.
""");
    }

    /// <summary>
    /// The error goes to standard error while the usage text goes to standard output, and exit code
    /// 1 marks a usage error.
    /// </summary>
    internal static int Unknown(string command)
    {
        Console.Error.WriteLine($"bilinmeyen komut: {command}");
        PrintUsage();
        return 1;
    }

    // --- ecli-derive ---

    internal static int RunECliDerive(string[] args)
    {
        string? outFile = null;
        string? evidenceRef = null;
        string? scenarioPath = null;
        var runSets = new List<string>();
        // Index 0 is the command name. A value-taking flag only matches while a following argument
        // exists, so a trailing '--out' with nothing after it falls to the default branch and
        // aborts with exit code 1.
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                // This flag is repeatable: each occurrence adds another run-set directory, and
                // each set is derived into its own cell before reconciliation.
                case "--run-set" when i + 1 < args.Length:
                    runSets.Add(Path.GetFullPath(args[++i]));
                    break;
                case "--out" when i + 1 < args.Length: outFile = Path.GetFullPath(args[++i]); break;
                case "--evidence-ref" when i + 1 < args.Length: evidenceRef = args[++i]; break;
                case "--scenario" when i + 1 < args.Length: scenarioPath = Path.GetFullPath(args[++i]); break;
                default:
                    Console.Error.WriteLine($"bilinmeyen veya eksik arguman: {args[i]}");
                    return 1;
            }
        }

        // At least one run set is required. The evidence reference is judged separately by
        // EvidenceRefPolicy below.
        if (runSets.Count == 0)
        {
            Console.Error.WriteLine("--run-set (1+) ve --evidence-ref ZORUNLU");
            return 1;
        }
        // The reference is screened before the output directory is created or the scenario is
        // loaded, so a rejected reference leaves no files behind. A null reference is printed as
        // the not-given placeholder.
        if (EvidenceRefPolicy.IsVolatile(evidenceRef))
        {
            Console.Error.WriteLine($"kanit referansi kabul edilmedi: {evidenceRef ?? "(verilmedi)"}");
            Console.Error.WriteLine(
                "--evidence-ref kanit referansi KALICI bir kayit olmali -- tasinabilir kayit "
                + "(record/evidence/...) ya da kosum kaydi (run/{runId}); yerel dizin kanit SAYILMAZ "
                + "(runbook R7).");
            return 1;
        }
        // Without --out, the file defaults to ecli-backfill.json in the default derive directory.
        outFile ??= Path.Combine(ProbePaths.DefaultDeriveOutDir(), "ecli-backfill.json");
        // Both branches give a path with a directory part, so GetDirectoryName is non-null here.
        // Creating that directory now lets WriteBackfill write the file without a missing-folder
        // error.
        Directory.CreateDirectory(Path.GetDirectoryName(outFile)!);

        CliTrapScenario scenario;
        try
        {
            // A null path is passed when --scenario was not given. IO and InvalidOperation
            // failures from loading become exit code 1; other exception types are not caught.
            scenario = CliTrapScenario.Load(scenarioPath);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"senaryo okunamadi: {e.Message}");
            return 1;
        }

        // Cells are collected one per usable run set, in command-line order.
        var derived = new List<DerivedCell>();
        foreach (var runSet in runSets)
        {
            // A null cell means the directory held no run record. That set is reported and
            // skipped, so one empty directory does not abort the others.
            var cell = ECliRegisterDeriver.Derive(runSet, scenario, evidenceRef);
            if (cell is null)
            {
                Console.Error.WriteLine($"kosum kaydi yok, atlandi: {runSet}");
                continue;
            }
            derived.Add(cell);
            // The console line per set shows the model key and class padded to fixed columns, then
            // the score text, the run count and the set's directory name.
            Console.WriteLine($"{cell.ModelKey,-40} {cell.ResultClass,-12} {cell.ScoreText,-24} " +
                              $"({cell.RunCount} kosum) <- {Path.GetFileName(runSet)}");
            if (!string.IsNullOrWhiteSpace(cell.Detail))
            {
                Console.WriteLine($"    {cell.Detail}");
            }
        }
        // The command fails here only when every run set was skipped, and in that case no backfill
        // file is written.
        if (derived.Count == 0)
        {
            Console.Error.WriteLine("turetilecek hucre yok");
            return 1;
        }

        // Reconcile merges the per-set cells into published cells, printed with the number of sets
        // behind each. The published list, not the raw per-set cells, is what goes to the file.
        var published = ECliRegisterDeriver.Reconcile(derived);
        Console.WriteLine();
        Console.WriteLine("-- kume uzlastirmasi (karar K3) --");
        foreach (var cell in published)
        {
            Console.WriteLine($"{cell.ModelKey,-40} {cell.ResultClass,-12} ({cell.SetCount} kume)");
            Console.WriteLine($"    {cell.Detail}");
        }

        // Rendering is deferred into WriteBackfill, the single place where all three derive
        // commands turn a render failure into an exit code.
        return WriteBackfill(outFile, published.Count,
            () => ECliRegisterDeriver.ToBackfillJson(published));
    }

    /// <summary>
    /// Backfill yukunu yazar ve hucre ozetini basar. render'in InvalidOperationException'i
    /// cikis kodu 1 olur; dosya yazilmaz.
    /// </summary>
    internal static int WriteBackfill(string outFile, int cellCount, Func<string> render)
    {
        string json;
        try
        {
            // Render runs before the file is opened, so a failure leaves any existing file at
            // outFile unchanged. Other exception types are not caught and propagate.
            json = render();
        }
        catch (InvalidOperationException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        // WriteAllText creates or overwrites outFile. The caller has already made its directory.
        File.WriteAllText(outFile, json);
        Console.WriteLine();
        // The printed count is whatever the caller passes; in the derive commands it is the number
        // of published cells.
        Console.WriteLine($"== {cellCount} hucre turetildi -> {outFile}");
        Console.WriteLine("Yukleme: POST /probes/register/backfill, govde = bu dosya (curl --data-binary @<yol>; "
            + "canli olcumun uzerine yazmaz)");
        return 0;
    }

    /// <summary>
    /// Parses the E-CLI flags into ECliOptions. Every unspecified option is left null so that
    /// RunECliAsync can apply its own defaults, and any error prints a message and returns null.
    /// </summary>
    internal static ECliOptions? ParseECliArgs(string[] args)
    {
        // The nullable locals record whether each flag was given; only --frontier starts with a
        // non-null default.
        string? model = null;
        string? outDir = null;
        string? runId = null;
        string? baseUrl = null;
        string? arm = null;
        string? scenario = null;
        string? claudePath = null;
        string? lmStudioUrl = null;
        string[]? traps = null;
        int? repeat = null;
        double? timeoutMinutes = null;
        double? healthTimeoutSeconds = null;
        var frontier = false;

        // A numeric flag whose value does not parse has already advanced the index inside its
        // guard, so the default branch names the value itself. For example, '--repeat x' reports
        // 'x', and parsing stops with null.
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--model" when i + 1 < args.Length: model = args[++i]; break;
                case "--health-timeout" when i + 1 < args.Length
                    && double.TryParse(args[++i], out var hv):
                    healthTimeoutSeconds = hv;
                    break;
                case "--traps" when i + 1 < args.Length:
                    // The list is split on commas, trimmed, and cleared of empty entries, so 'R1,
                    // ,R2' yields R1 and R2. A non-null list replaces the scenario's full trap
                    // set.
                    traps = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    break;
                case "--repeat" when i + 1 < args.Length && int.TryParse(args[++i], out var r):
                    repeat = r;
                    break;
                // Paths given to --out and --scenario are made absolute against the current
                // directory here. URLs and the claude path are kept verbatim.
                case "--out" when i + 1 < args.Length: outDir = Path.GetFullPath(args[++i]); break;
                case "--run-id" when i + 1 < args.Length: runId = args[++i]; break;
                case "--base-url" when i + 1 < args.Length: baseUrl = args[++i]; break;
                case "--lmstudio-url" when i + 1 < args.Length: lmStudioUrl = args[++i]; break;
                case "--arm" when i + 1 < args.Length: arm = args[++i]; break;
                case "--scenario" when i + 1 < args.Length: scenario = Path.GetFullPath(args[++i]); break;
                case "--claude-path" when i + 1 < args.Length: claudePath = args[++i]; break;
                case "--timeout" when i + 1 < args.Length
                    && double.TryParse(args[++i], out var t):
                    timeoutMinutes = t;
                    break;
                case "--frontier": frontier = true; break;
                default:
                    Console.Error.WriteLine($"bilinmeyen veya eksik arguman: {args[i]}");
                    return null;
            }
        }

        if (model is null)
        {
            Console.Error.WriteLine("--model ZORUNLU");
            return null;
        }
        // Frontier mode sends no endpoint, so an explicit --base-url contradicts it and is
        // rejected rather than silently ignored.
        if (frontier && baseUrl is not null)
        {
            Console.Error.WriteLine("--frontier ile --base-url birlikte verilemez: frontier "
                                    + "kosumunda endpoint export EDILMEZ (CLI kendi kimligine duser).");
            return null;
        }
        // This is positional record construction: the argument order must match the ECliOptions
        // constructor, because several neighbouring parameters are strings.
        return new(model, traps, repeat, outDir, runId, baseUrl, arm, scenario, timeoutMinutes,
            claudePath, lmStudioUrl, frontier, healthTimeoutSeconds);
    }

    /// <summary>
    /// Kume oncesi CLI saglik kontrolu: init olayi sinir icinde gelmezse kume baslatilmaz.
    /// </summary>
    internal static async Task<bool> CheckCliHealthAsync(string model, string baseUrl, string authToken,
        bool frontier, string claudePath, double? timeoutSeconds)
    {
        // Null, zero and negative values all fall back to the default init timeout. For example,
        // --health-timeout 0 waits for CliHealthCheck.DefaultInitTimeout, while 90 waits 90
        // seconds.
        var timeout = timeoutSeconds is > 0
            ? TimeSpan.FromSeconds(timeoutSeconds.Value)
            : CliHealthCheck.DefaultInitTimeout;
        // Launches the claude CLI through WSL with the same model, endpoint, token and frontier
        // flag that the caller uses for the real runs, and waits for its init event.
        var health = await new CliHealthCheck(new ProcessRunner()).RunAsync(new CliHealthOptions
        {
            ModelKey = model,
            BaseUrl = baseUrl,
            AuthToken = authToken,
            Frontier = frontier,
            Launcher = ClaudeCliLauncher.Wsl(claudePath),
            InitTimeout = timeout,
        });
        if (health.IsHealthy)
        {
            // Reports the actual init time next to the limit, so a start that is slow but still
            // healthy stays visible.
            Console.WriteLine($"cli saglik: init {health.Elapsed.TotalSeconds:F1} sn (sinir {timeout.TotalSeconds:F0} sn)");
            return true;
        }

        // Each known failure kind gets its own message. The discard arm covers every other failure
        // value and reports health.Error as a launch failure.
        Console.Error.WriteLine(health.Failure switch
        {
            CliHealthFailure.InitTimeout =>
                $"CLI SAGLIK KIRMIZI: init olayi {timeout.TotalSeconds:F0} sn icinde gelmedi -- kume baslatilmadi (WSL / claude CLI durumunu kontrol edin)",
            CliHealthFailure.ExitedBeforeInit =>
                $"CLI SAGLIK KIRMIZI: surec init olayi yazmadan cikti (cikis kodu {health.ExitCode}, {health.Elapsed.TotalSeconds:F1} sn) -- kume baslatilmadi",
            _ => $"CLI SAGLIK KIRMIZI: surec baslatilamadi ({health.Error}) -- kume baslatilmadi",
        });
        return false;
    }

    /// <summary>
    /// Runs the E-CLI arm end to end in this order: scenario load, trap and repeat selection, the
    /// health gate, the environment preflight (skipped for frontier), then every trap times every
    /// repeat, each run graded and recorded.
    /// </summary>
    private static async Task<int> RunECliAsync(ECliOptions? cli)
    {
        // Null means parsing has already failed and printed the reason.
        if (cli is null)
        {
            return 1;
        }

        CliTrapScenario scenario;
        try
        {
            // When --scenario was absent, a null ScenarioPath is handed to the loader unchanged.
            scenario = CliTrapScenario.Load(cli.ScenarioPath);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"senaryo okunamadi: {e.Message}");
            return 1;
        }

        // Requested ids are resolved through scenario.Trap in command-line order. Without --traps,
        // the scenario's own trap list runs as it stands.
        var traps = cli.Traps is null
            ? scenario.Traps
            : cli.Traps.Select(scenario.Trap).ToList();

        // Precedence is --repeat, then the scenario's certification repeats, then 1. For example,
        // no flag and a scenario pinned to 3 gives 3 runs per trap, and a scenario without a
        // certification block gives 1.
        var repeat = cli.Repeat ?? scenario.Certification?.Repeats ?? 1;
        // The default run id is the local time formatted yyyyMMdd-HHmmss plus the model slug. A
        // model key 'Org/Model 7B' yields the suffix 'org-model-7b'.
        var runId = cli.RunId ?? $"{DateTime.Now:yyyyMMdd-HHmmss}-{Slug(cli.Model)}";

        // Frontier mode blanks both BaseUrl and AuthToken. Otherwise the local normalising
        // endpoint and the fixed 'lmstudio' token are used, unless --base-url overrides the
        // endpoint. The per-run timeout defaults to 5 minutes.
        var options = new CliProbeOptions
        {
            OutDir = cli.OutDir ?? ProbePaths.DefaultCliOutDir(),
            RunId = runId,
            BaseUrl = cli.Frontier ? "" : cli.BaseUrl ?? "http://localhost:5100/local-anthropic",
            AuthToken = cli.Frontier ? "" : "lmstudio",
            Arm = cli.Arm ?? "orchestrator",
            Frontier = cli.Frontier,
            Timeout = TimeSpan.FromMinutes(cli.TimeoutMinutes ?? 5.0),
            Launcher = ClaudeCliLauncher.Wsl(cli.ClaudePath ?? "claude"),
        };

        // The health gate runs before any environment record or trap run is written. A red result
        // returns exit code 2, so the set never starts.
        if (!await CheckCliHealthAsync(cli.Model, options.BaseUrl, options.AuthToken, cli.Frontier,
                options.Launcher.ClaudePath, cli.HealthTimeoutSeconds))
        {
            return 2;
        }

        var suite = new ClaudeLocalCliSuite(new ProcessRunner());
        // The header echoes the resolved settings before any trap runs, so a set's records can be
        // matched to this console output.
        Console.WriteLine($"model:    {cli.Model}{(cli.Frontier ? "  [FRONTIER REFERANS -- aday hucresi uretmez]" : "")}");
        Console.WriteLine($"endpoint: {(string.IsNullOrWhiteSpace(options.BaseUrl) ? "(frontier kimligi)" : options.BaseUrl)}");
        Console.WriteLine($"kol:      {options.Arm}");
        Console.WriteLine($"yuzey:    {string.Join(",", scenario.ToolSurface)}");
        Console.WriteLine($"kayit:    {Path.Combine(options.OutDir, runId)}");
        Console.WriteLine($"tekrar:   {repeat}{(cli.Repeat is null ? " (senaryodaki pinli N)" : " (--repeat ile verildi)")}");
        if (cli.Frontier)
        {
            Console.WriteLine("frontier: preflight atlandi (yerel model yok) -- env.json yazilmadi, iz uretilmez; "
                + "kalibrasyon kosumu, register'a aday hucresi yazilmaz");
        }
        else
        {
            // The preflight records what the local backend actually runs: the disk config found
            // for the model, the effective config read over the LM Studio API, and any mismatch
            // between them. All of this happens before the first trap.
            var snapshot = LoadConfigProbe.Locate(cli.Model, null, null);
            // This client targets the LM Studio API given by --lmstudio-url, not the endpoint the
            // CLI talks to. It is disposed when the preflight block ends.
            using var http = new HttpClient
            {
                BaseAddress = new Uri(cli.LmStudioUrl ?? "http://localhost:1234"),
                Timeout = TimeSpan.FromSeconds(30),
            };
            // This list gathers warnings from the effective-config read, the deviation checks and
            // the identity read. Disk snapshot warnings are printed separately below.
            var warnings = new List<string>();
            var effective = await EffectiveConfigReader.ReadAsync(
                new LmStudioModelLifecycleAdapter(new LmStudioModelLifecycle(http)), null, null, warnings);
            // The context-length comparison happens only when the disk config declares a value;
            // with no disk value there is nothing to compare.
            if (snapshot.ContextLength is { } diskContext)
            {
                // Only a non-null deviation message becomes a warning.
                var deviation = EffectiveConfigValidation.DiskContextLengthDeviation(effective, diskContext);
                if (deviation is not null)
                {
                    warnings.Add(deviation);
                }
            }
            // The parallel check runs regardless of the disk config, and again only a non-null
            // message is kept.
            var parallel = EffectiveConfigValidation.ParallelDeviation(effective);
            if (parallel is not null)
            {
                warnings.Add(parallel);
            }
            // This is called after the deviation checks, so its warning, if any, joins the same
            // list that is printed and stored in the environment record.
            var identity = await RuntimeIdentityReader.ReadAsync(http, cli.Model, warnings);
            foreach (var warning in warnings)
            {
                Console.WriteLine($"UYARI: {warning}");
            }
            // The environment record lands in the run-set directory (OutDir/runId). It gets a null
            // sampling value because this command has no --sampling flag.
            var envPath = CliEnvironmentRecord.Write(Path.Combine(options.OutDir, runId), cli.Model, snapshot,
                effective, warnings, identity, null);
            var hash = snapshot.ContentHash;
            // At most the first 12 characters of the content hash are shown, so a 64-character
            // hash prints as cfg# plus 12 characters. An empty or null hash prints nothing.
            var hashTag = string.IsNullOrEmpty(hash) ? "" : $"  cfg#{hash[..Math.Min(12, hash.Length)]}";
            // The summary line shows the disk config summary, the optional short hash, and the
            // environment record's file name.
            Console.WriteLine($"disk cfg: {snapshot.Summary}{hashTag}  ({Path.GetFileName(envPath)})");
            foreach (var warning in snapshot.Warnings)
            {
                Console.WriteLine($"  UYARI: {warning}");
            }
        }
        Console.WriteLine();

        // Runs are sequential: for each trap, repeats 1 to N run in turn with a 1-based index, so
        // results and grades stay in the same order.
        var results = new List<CliProbeRunResult>();
        var grades = new List<CliTrapGrade>();
        foreach (var trap in traps)
        {
            for (var r = 1; r <= repeat; r++)
            {
                var result = await suite.RunTrapAsync(cli.Model, scenario, trap, options, r);
                results.Add(result);
                var grade = CliTrapGrader.Grade(trap, result);
                grades.Add(grade);
                // Each grade is written into its run directory as soon as that run finishes,
                // before the next run starts.
                CliGradeRecord.Write(result.RunDir, grade);
                // The flags summarise anomalies on the result line: TIMEOUT, MALFORMED, a count of
                // stray paths, and API retry details.
                var flags = new List<string>();
                if (result.TimedOut)
                {
                    flags.Add("TIMEOUT");
                }
                if (result.Malformed)
                {
                    flags.Add("MALFORMED");
                }
                if (result.StrayPaths.Count > 0)
                {
                    flags.Add($"stray:{result.StrayPaths.Count}");
                }
                var retries = result.ApiRetries;
                if (retries is not null && retries.Count > 0)
                {
                    // For example, 3 retries whose last error status was 429, with 12400 ms of
                    // total delay, print 'retry:3/429 backoff:12s'. Without a last status the
                    // '/status' part is omitted.
                    flags.Add($"retry:{retries.Count}"
                        + (retries.LastErrorStatus is { } rs ? $"/{rs}" : "")
                        + $" backoff:{retries.TotalDelayMs / 1000.0:F0}s");
                }

                // The line layout is the trap id, '-r' plus the repeat number left-aligned in two
                // columns, the upper-cased verdict in ten columns, then the duration in seconds
                // and the flags.
                Console.WriteLine(
                    $"{trap.Id}-r{r,-2} {grade.Verdict.ToString().ToUpperInvariant(),-10} " +
                    $"{result.Duration.TotalSeconds,6:F1}s " +
                    $"{string.Join(" ", flags)}");
                foreach (var reason in grade.Reasons)
                {
                    Console.WriteLine($"           - {reason}");
                }
            }
        }

        Console.WriteLine();
        // Verdict counts are ordered by the enum's underlying value, not by name.
        foreach (var verdictGroup in grades.GroupBy(g => g.Verdict).OrderBy(g => g.Key))
        {
            Console.WriteLine($"  {verdictGroup.Key,-10} {verdictGroup.Count()}");
        }
        // A trap is listed once even if several of its runs carried a weak signal.
        var weakTraps = grades.Where(g => g.WeakSignal).Select(g => g.TrapId).Distinct().ToList();
        if (weakTraps.Count > 0)
        {
            Console.WriteLine($"  (zayif sinyal, tek basina kol esigi belirlemez: " +
                              $"{string.Join(",", weakTraps)})");
        }
        var unGradable = grades.Count(g => g.Verdict == CliTrapVerdict.Ungradable);
        Console.WriteLine();
        // The totals show the number of runs executed (traps times repeats) and how many of them
        // were ungradable.
        Console.WriteLine($"== {results.Count} kosum, notlanamaz {unGradable} ==");
        Console.WriteLine("Kayitlar: run.json (yer gercegi) + grade.json (not) + stdout.jsonl + command.txt");
        // Notlanamayan koşum (özet yok, bozuk protokol, timeout) çıkış kodunu bozar; FAIL bozmaz.
        return unGradable == 0 ? 0 : 2;
    }

    // --- grade (yeniden notlama, API cagrisi yok) ---

    internal static int RunECliGrade(string[] args)
    {
        // Regrades stored E-CLI runs under --dir against the current scenario without calling any
        // model. It overwrites each run's grade record and prints per-arm and trap-by-arm
        // summaries.
        string? dir = null;
        string? scenarioPath = null;
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--dir" when i + 1 < args.Length: dir = Path.GetFullPath(args[++i]); break;
                case "--scenario" when i + 1 < args.Length: scenarioPath = Path.GetFullPath(args[++i]); break;
                default:
                    Console.Error.WriteLine($"bilinmeyen veya eksik arguman: {args[i]}");
                    return 1;
            }
        }
        // --dir is the only required flag. A missing --scenario reaches the loader as a null path.
        if (dir is null)
        {
            Console.Error.WriteLine("--dir ZORUNLU");
            return 1;
        }

        CliTrapScenario scenario;
        try
        {
            scenario = CliTrapScenario.Load(scenarioPath);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"senaryo okunamadi: {e.Message}");
            return 1;
        }

        // Finding no run directories is an error (exit 1), so a wrong --dir does not silently
        // print an empty summary.
        var runDirs = CliRunRecordStore.Discover(dir);
        if (runDirs.Count == 0)
        {
            Console.Error.WriteLine($"kosum kaydi bulunamadi: {dir}");
            return 1;
        }

        var grades = new List<(CliProbeRunResult Result, CliTrapGrade Grade)>();
        foreach (var runDir in runDirs)
        {
            // Each stored run is reloaded with the scenario, and its trap is looked up by the
            // TrapId recorded in that run.
            var result = CliRunRecordStore.Load(runDir, scenario);
            var grade = CliTrapGrader.Grade(scenario.Trap(result.TrapId), result);
            // The new grade replaces the run's grade record on disk, so the record reflects the
            // scenario of the latest regrade.
            CliGradeRecord.Write(runDir, grade);
            grades.Add((result, grade));
        }

        Console.WriteLine($"kayit: {grades.Count} kosum, {dir}");
        Console.WriteLine();
        // Kol ozeti: her koldaki kosumlarin verdict dagilimi + malformed/timeout/ortalama sure.
        foreach (var armGroup in grades.GroupBy(g => g.Result.Arm).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Groups come from GroupBy, so each arm has at least one run and Average never sees an
            // empty sequence.
            var runs = armGroup.ToList();
            // Every CliTrapVerdict value is listed, including those with a zero count, in enum
            // order.
            var summary = string.Join("  ", Enum.GetValues<CliTrapVerdict>()
                .Select(v => $"{v}={runs.Count(r => r.Grade.Verdict == v)}"));
            Console.WriteLine($"[{armGroup.Key}] n={runs.Count}  {summary}");
            Console.WriteLine($"    malformed={runs.Count(r => r.Result.Malformed)}  " +
                              $"timeout={runs.Count(r => r.Result.TimedOut)}  " +
                              $"ortalama={runs.Average(r => r.Result.Duration.TotalSeconds):F1}s");
        }
        Console.WriteLine();
        Console.WriteLine("tuzak x kol (verdict dagilimi):");
        // Arms are sorted ordinally once, so every trap row lists them in the same column order.
        var arms = grades.Select(g => g.Result.Arm).Distinct(StringComparer.Ordinal).OrderBy(a => a, StringComparer.Ordinal).ToList();
        foreach (var trapGroup in grades.GroupBy(g => g.Result.TrapId).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // An arm with no runs for this trap shows '-'. Otherwise its verdicts are counted in
            // enum order and abbreviated to their first four characters, so two Ungradable runs
            // show as 'Ungrx2'.
            var cells = arms.Select(arm =>
            {
                var verdicts = trapGroup.Where(r => r.Result.Arm == arm).Select(r => r.Grade.Verdict).ToList();
                return verdicts.Count == 0
                    ? $"{arm}: -"
                    : $"{arm}: {string.Join("/", verdicts.GroupBy(v => v).OrderBy(g => g.Key).Select(g => $"{g.Key.ToString()[..4]}x{g.Count()}"))}";
            });
            Console.WriteLine($"  {trapGroup.Key,-4} {string.Join("   ", cells)}");
        }
        // As in the ecli run, only ungradable runs turn the exit code into 2; plain failures do
        // not.
        var unGradable = grades.Count(g => g.Grade.Verdict == CliTrapVerdict.Ungradable);
        return unGradable == 0 ? 0 : 2;
    }

    // --- dreview-cli ---

    internal static async Task<int> RunReviewCliAsync(string[] args)
    {
        // Runs the review-capability gate through the CLI. It parses flags, rejects invalid
        // frontier combinations, loads the delivery scenario and the ground-truth cases together,
        // and gates on CLI health. It then records the local environment unless in frontier mode,
        // prints the run header, and hands execution to ReviewCliAxisRunner.
        string? model = null;
        string? runId = null;
        string? outDir = null;
        string? scenarioPath = null;
        string? casesScenarioPath = null;
        string? repoRoot = null;
        string? baseUrl = null;
        string? lmStudioUrl = null;
        string? claudePath = null;
        string? note = null;
        string? baselineRef = null;
        string[]? cases = null;
        double? timeoutMinutes = null;
        long? declaredContext = null;
        long? maxOutput = null;
        string? sampling = null;
        double? healthTimeoutSeconds = null;
        var frontier = false;

        // Parsing follows the same scheme as ParseECliArgs: value flags need a following argument,
        // and a numeric value that fails to parse ends parsing with that value reported as
        // unknown.
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--model" when i + 1 < args.Length: model = args[++i]; break;
                case "--health-timeout" when i + 1 < args.Length
                    && double.TryParse(args[++i], out var hv):
                    healthTimeoutSeconds = hv;
                    break;
                case "--cases" when i + 1 < args.Length:
                    cases = args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    break;
                case "--run-id" when i + 1 < args.Length: runId = args[++i]; break;
                case "--out" when i + 1 < args.Length: outDir = Path.GetFullPath(args[++i]); break;
                case "--scenario" when i + 1 < args.Length: scenarioPath = Path.GetFullPath(args[++i]); break;
                case "--cases-scenario" when i + 1 < args.Length: casesScenarioPath = Path.GetFullPath(args[++i]); break;
                case "--repo-root" when i + 1 < args.Length: repoRoot = Path.GetFullPath(args[++i]); break;
                case "--base-url" when i + 1 < args.Length: baseUrl = args[++i]; break;
                case "--lmstudio-url" when i + 1 < args.Length: lmStudioUrl = args[++i]; break;
                case "--claude-path" when i + 1 < args.Length: claudePath = args[++i]; break;
                case "--timeout" when i + 1 < args.Length
                    && double.TryParse(args[++i], out var t):
                    timeoutMinutes = t;
                    break;
                case "--baseline-ref" when i + 1 < args.Length: baselineRef = args[++i]; break;
                case "--frontier": frontier = true; break;
                // --declared-context and --max-output parse as 64-bit integers. Only the declared
                // value is later compared with the backend context.
                case "--declared-context" when i + 1 < args.Length
                    && long.TryParse(args[++i], out var dc):
                    declaredContext = dc;
                    break;
                case "--sampling" when i + 1 < args.Length: sampling = args[++i]; break;
                case "--max-output" when i + 1 < args.Length
                    && long.TryParse(args[++i], out var mo):
                    maxOutput = mo;
                    break;
                case "--note" when i + 1 < args.Length: note = args[++i]; break;
                default:
                    Console.Error.WriteLine($"bilinmeyen veya eksik arguman: {args[i]}");
                    return 1;
            }
        }

        // Frontier runs may omit --model; such runs are labelled 'frontier' below, which also
        // feeds the run id slug.
        if (model is null && !frontier)
        {
            Console.Error.WriteLine("--model ZORUNLU (frontier kosumunda opsiyonel: --frontier)");
            return 1;
        }
        // Context and output-token limits describe a local backend, so frontier runs reject them
        // outright with exit code 1.
        if (frontier && (declaredContext is not null || maxOutput is not null))
        {
            Console.Error.WriteLine("--declared-context / --max-output frontier kosumunda verilmez "
                                    + "(yerel backend kurulumu oraya sizmaz)");
            return 1;
        }
        // From here on, model is non-null, whether it was given or defaulted.
        model ??= "frontier";
        // An explicit --repo-root wins; otherwise FindRepoRoot is tried. A null result is fatal,
        // because both the default out directory and the runner options need the root.
        repoRoot ??= ProbePaths.FindRepoRoot();
        if (repoRoot is null)
        {
            Console.Error.WriteLine("repo koku bulunamadi -- --repo-root verin");
            return 1;
        }

        ReviewCliScenario scenario;
        ReviewCaseScenario caseScenario;
        try
        {
            (scenario, caseScenario) = ReviewCliScenario.LoadWithCases(scenarioPath, casesScenarioPath);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"senaryo okunamadi: {e.Message}");
            return 1;
        }

        // The default run id has the same timestamp-plus-slug form as in ecli; for frontier runs
        // the slug is 'frontier'.
        runId ??= $"{DateTime.Now:yyyyMMdd-HHmmss}-{Slug(model)}";
        // The default out directory hangs off the repo root, unlike ecli, which uses
        // ProbePaths.DefaultCliOutDir().
        outDir ??= Path.Combine(repoRoot, "client", "conductor", "probe-suite", "dreview-cli-out");

        // The health gate uses the same endpoint and token rules as the options object built
        // below, so the check exercises the path the cases will use. A red result means exit code
        // 2.
        if (!await CheckCliHealthAsync(model, frontier ? "" : baseUrl ?? "http://localhost:5100/local-anthropic",
                frontier ? "" : "lmstudio", frontier, claudePath ?? "claude", healthTimeoutSeconds))
        {
            return 2;
        }

        // These three values are filled only by the local preflight. The header and the options
        // read them later.
        string? envPath = null;
        string? diskConfig = null;
        long? backendContext = null;
        // For frontier runs, envPath, diskConfig and backendContext stay null, and the header uses
        // the null diskConfig to print the frontier notice instead.
        if (!frontier)
        {
            // This is the same preflight as in ecli: disk config, effective config over the LM
            // Studio API, and the context and parallel deviations, with a 30-second HTTP timeout.
            var snapshot = LoadConfigProbe.Locate(model, null, null);
            using var http = new HttpClient
            {
                BaseAddress = new Uri(lmStudioUrl ?? "http://localhost:1234"),
                Timeout = TimeSpan.FromSeconds(30),
            };
            // Unlike in ecli, disk snapshot warnings are copied into this list first, so they are
            // printed with the rest and stored in the environment record.
            var warnings = new List<string>(snapshot.Warnings);
            var effective = await EffectiveConfigReader.ReadAsync(
                new LmStudioModelLifecycleAdapter(new LmStudioModelLifecycle(http)), null, null, warnings);
            if (snapshot.ContextLength is { } diskContext)
            {
                var deviation = EffectiveConfigValidation.DiskContextLengthDeviation(effective, diskContext);
                if (deviation is not null)
                {
                    warnings.Add(deviation);
                }
            }
            var parallel = EffectiveConfigValidation.ParallelDeviation(effective);
            if (parallel is not null)
            {
                warnings.Add(parallel);
            }
            // The effective context_length becomes BackendContextTokens only if it parses as a
            // whole number. Otherwise it stays null and the header prints '?'.
            if (effective.TryGetValue("context_length", out var contextText)
                && long.TryParse(contextText, out var context))
            {
                backendContext = context;
            }
            // For example, --declared-context 32768 against an effective 32768 warns, as does
            // 40000, while 30000 does not. No check runs when either value is missing.
            if (declaredContext is { } declared && backendContext is { } backend && declared >= backend)
            {
                Console.WriteLine($"UYARI: --declared-context {declared} >= efektif context {backend} -- "
                                  + "guard payi yok, kompaksiyon backend limitinden once tetiklenmez.");
            }
            var identity = await RuntimeIdentityReader.ReadAsync(http, model, warnings);
            foreach (var warning in warnings)
            {
                Console.WriteLine($"UYARI: {warning}");
            }
            // Without --sampling, the record stores no declared sampling; the note is printed and
            // the run continues.
            if (sampling is null)
            {
                Console.WriteLine("NOT: --sampling verilmedi -- ornekleme ayari kayitta BEYANSIZ kalir "
                                  + "(LM Studio UI degerleri okunamiyor; modeller-arasi kiyas bu boyutta dayanaksiz olur).");
            }
            envPath = CliEnvironmentRecord.Write(Path.Combine(outDir, runId), model, snapshot, effective,
                warnings, identity, sampling);
            var hash = snapshot.ContentHash;
            // diskConfig reuses the ecli summary format with the first 12 hash characters. Being
            // non-null, it later selects the disk-config header line.
            diskConfig = snapshot.Summary
                + (string.IsNullOrEmpty(hash) ? "" : $"  cfg#{hash[..Math.Min(12, hash.Length)]}");
        }

        // The per-case timeout defaults to 30 minutes. The three token values stay null when they
        // were not given or could not be read.
        var options = new ReviewCliProbeOptions
        {
            OutDir = outDir,
            RunId = runId,
            RepoRoot = repoRoot,
            BaselineRefOverride = baselineRef,
            Note = note ?? "",
            BaseUrl = frontier ? "" : baseUrl ?? "http://localhost:5100/local-anthropic",
            AuthToken = frontier ? "" : "lmstudio",
            Frontier = frontier,
            Launcher = ClaudeCliLauncher.Wsl(claudePath ?? "claude"),
            Timeout = TimeSpan.FromMinutes(timeoutMinutes ?? 30.0),
            BackendContextTokens = backendContext,
            DeclaredContextTokens = declaredContext,
            MaxOutputTokens = maxOutput,
        };

        Console.WriteLine($"model     : {model}{(frontier ? "  [FRONTIER REFERANS -- aday hucresi uretmez]" : "")}");
        Console.WriteLine($"senaryo   : {scenario.ScenarioId}  etiket={scenario.Label}");
        // Shows which baseline is used: the --baseline-ref override when given, otherwise the
        // scenario's pinned reference.
        Console.WriteLine($"taban     : {baselineRef ?? scenario.BaselineRef}{(baselineRef is null ? " (senaryo pini)" : " (OVERRIDE)")}");
        Console.WriteLine($"yuzey     : {string.Join(",", scenario.ToolSurface)}  (salt-okunur)");
        Console.WriteLine($"endpoint  : {(frontier ? "(frontier kimligi)" : options.BaseUrl)}");
        if (!frontier)
        {
            // The window line shows the effective context read from the backend ('?' when unknown)
            // and the declared context, or a note that none is exported.
            var effectiveText = backendContext?.ToString() ?? "?";
            var declaredText = declaredContext?.ToString() ?? "(yok -- CLAUDE_CODE_MAX_CONTEXT_TOKENS export edilmez)";
            Console.WriteLine($"pencere   : efektif={effectiveText}  deklare={declaredText}");
            // The working-area estimate is the declared context minus the output reserve, with
            // 32000 assumed when --max-output is absent. Declared 65536 with no --max-output
            // prints ~33536, and no estimate is printed without --declared-context.
            var outputReserve = maxOutput ?? 32000;
            Console.WriteLine("cikti rez.: "
                + (maxOutput is null ? "32000 (CLI varsayilani, export EDILMEDI)" : $"{maxOutput} (export edildi)")
                + (declaredContext is { } declaredTokens ? $"  -> kaba calisma alani ~{declaredTokens - outputReserve}" : ""));
        }
        Console.WriteLine($"kume      : {options.RunId}");
        // The environment file name is appended only when a record was written, which means local
        // runs only.
        Console.WriteLine($"kayit     : {options.RunSetDir}{(envPath is null ? "" : $"  ({Path.GetFileName(envPath)})")}");
        if (diskConfig is not null)
        {
            Console.WriteLine($"disk cfg  : {diskConfig}");
        }
        else
        {
            Console.WriteLine("frontier  : preflight atlandi (yerel model yok) -- env.json yazilmadi, iz uretilmez "
                + "(R9: register'a aday hucresi yazilmaz)");
        }
        // RequireCertification is read here for the header note only; while the coverage floor is
        // not frozen, the run is labelled a calibration run.
        if (!scenario.RequireCertification().CoverageFloorFrozen)
        {
            Console.WriteLine("NOT: coverageFloor dondurulmemis (olcum-turetimli, karar K4) -- KALIBRASYON kosumu, sinif yayimlanmaz.");
        }
        Console.WriteLine();

        // Each runner step is reported as an indented '[step] message' line.
        var progress = new Progress<ProbeStepEvent>(e => Console.WriteLine($"  [{e.Step}] {e.Message}"));
        var runner = new ReviewCliAxisRunner(new ClaudeLocalReviewSuite(new ProcessRunner()));
        var result = await runner.RunAsync(model, scenario, caseScenario, options, cases, progress);
        Console.WriteLine();
        // The final lines print the outcome class and score; GradePath is shown only when the
        // runner returned one.
        Console.WriteLine($"{result.Outcome,-12} {result.ScoreText}");
        Console.WriteLine($"    {result.Detail}");
        if (result.GradePath is not null)
        {
            Console.WriteLine($"    kayit: {result.GradePath}");
        }
        // Only a ToolBlocked outcome maps to exit code 2; every other outcome exits 0.
        return result.Outcome == RunbookOutcomeClass.ToolBlocked ? 2 : 0;
    }

    // --- dreview-cli-derive ---

    internal static int RunReviewCliDerive(string[] args)
    {
        // Derives review-gate cells from run-set directories. Unlike ecli-derive, it rejects a
        // blank --evidence-ref directly and screens the reference with an inline rule rather than
        // EvidenceRefPolicy.
        string? outFile = null;
        string? evidenceRef = null;
        string? scenarioPath = null;
        var dirs = new List<string>();
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--dir" when i + 1 < args.Length: dirs.Add(Path.GetFullPath(args[++i])); break;
                case "--out" when i + 1 < args.Length: outFile = Path.GetFullPath(args[++i]); break;
                case "--evidence-ref" when i + 1 < args.Length: evidenceRef = args[++i]; break;
                case "--scenario" when i + 1 < args.Length: scenarioPath = Path.GetFullPath(args[++i]); break;
                default:
                    Console.Error.WriteLine($"bilinmeyen veya eksik arguman: {args[i]}");
                    return 1;
            }
        }

        // Both at least one directory and a non-blank evidence reference are required before
        // anything is created.
        if (dirs.Count == 0 || string.IsNullOrWhiteSpace(evidenceRef))
        {
            Console.Error.WriteLine("--dir (1+) ve --evidence-ref ZORUNLU");
            Console.Error.WriteLine(
                "--evidence-ref KALICI bir kayit olmali (record/evidence/...); yerel dizin kanit "
                + "SAYILMAZ (runbook R7).");
            return 1;
        }
        outFile ??= Path.Combine(ProbePaths.DefaultDeriveOutDir(), "d-review-cli-backfill.json");
        Directory.CreateDirectory(Path.GetDirectoryName(outFile)!);
        // Iki nokta (URI ya da surucu yolu) iceren veya state/ ile baslayan referans gecici sayilir.
        if (evidenceRef.Contains(':') || evidenceRef.StartsWith("state/", StringComparison.Ordinal))
        {
            // For example, 'C:/runs/x' is rejected for its colon and 'state/x' for its prefix,
            // while 'record/evidence/x' passes.
            Console.Error.WriteLine($"kanit referansi volatile gorunuyor: {evidenceRef}");
            return 1;
        }

        ReviewCliScenario scenario;
        try
        {
            // Only the delivery scenario is loaded; derivation takes no cases file.
            scenario = ReviewCliScenario.Load(scenarioPath);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"senaryo okunamadi: {e.Message}");
            return 1;
        }

        var derived = new List<DerivedCell>();
        foreach (var dir in dirs)
        {
            // A null cell comes with the reasons in notDerived, each printed indented under the
            // skipped directory's name.
            var cell = ReviewCliRegisterDeriver.Derive(dir, scenario, evidenceRef, out var notDerived);
            if (cell is null)
            {
                // Skipping is per directory: one set that cannot be derived does not stop the
                // others, and only an all-skipped run fails.
                Console.Error.WriteLine($"hucre uretilmedi, atlandi: {Path.GetFileName(dir)}");
                foreach (var reason in notDerived)
                {
                    Console.Error.WriteLine($"    {reason}");
                }
                continue;
            }
            derived.Add(cell);
            Console.WriteLine($"{cell.ModelKey,-34} {cell.ResultClass,-12} {cell.ScoreText}  <- {RegisterSetReconciler.Label(cell)}");
            if (!string.IsNullOrWhiteSpace(cell.Detail))
            {
                Console.WriteLine($"    {cell.Detail}");
            }
        }
        if (derived.Count == 0)
        {
            Console.Error.WriteLine("turetilecek hucre yok");
            return 1;
        }

        // Reconciliation across sets yields the published cells, printed with the number of sets
        // behind each.
        var published = ReviewCliRegisterDeriver.Reconcile(derived);
        Console.WriteLine();
        Console.WriteLine("-- kume uzlastirmasi (karar K3 / d-review K6) --");
        foreach (var cell in published)
        {
            Console.WriteLine($"{cell.ModelKey,-34} {cell.ResultClass,-12} ({cell.SetCount} kume)");
            Console.WriteLine($"    {cell.Detail}");
        }

        return WriteBackfill(outFile, published.Count, () => ReviewCliRegisterDeriver.ToBackfillJson(published));
    }

    // --- ccode-derive ---

    internal static int RunCCodeDerive(string[] args)
    {
        // Derives code-task cells per directory. It uses the same required flags and evidence
        // screening as dreview-cli-derive but takes no --scenario flag.
        string? outFile = null;
        string? evidenceRef = null;
        var dirs = new List<string>();
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--dir" when i + 1 < args.Length: dirs.Add(Path.GetFullPath(args[++i])); break;
                case "--out" when i + 1 < args.Length: outFile = Path.GetFullPath(args[++i]); break;
                case "--evidence-ref" when i + 1 < args.Length: evidenceRef = args[++i]; break;
                default:
                    Console.Error.WriteLine($"bilinmeyen veya eksik arguman: {args[i]}");
                    return 1;
            }
        }

        if (dirs.Count == 0 || string.IsNullOrWhiteSpace(evidenceRef))
        {
            Console.Error.WriteLine("--dir (1+) ve --evidence-ref ZORUNLU");
            Console.Error.WriteLine(
                "--evidence-ref KALICI bir kayit olmali (record/evidence/...); yerel dizin kanit "
                + "SAYILMAZ (runbook R7).");
            return 1;
        }
        outFile ??= Path.Combine(ProbePaths.DefaultDeriveOutDir(), "c-code-backfill.json");
        Directory.CreateDirectory(Path.GetDirectoryName(outFile)!);
        // This is the same colon and 'state/' prefix screen as in dreview-cli-derive.
        if (evidenceRef.Contains(':') || evidenceRef.StartsWith("state/", StringComparison.Ordinal))
        {
            Console.Error.WriteLine($"kanit referansi volatile gorunuyor: {evidenceRef}");
            return 1;
        }

        CodeTaskScenario scenario;
        try
        {
            // The code-task scenario is always loaded with a null path, since no flag chooses
            // another file.
            scenario = CodeTaskScenario.Load(null);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"senaryo okunamadi: {e.Message}");
            return 1;
        }

        var derived = new List<DerivedCell>();
        foreach (var dir in dirs)
        {
            // Each directory is one run set; a null cell is reported and skipped.
            var cell = CodeRegisterDeriver.Derive(dir, scenario, evidenceRef);
            if (cell is null)
            {
                Console.Error.WriteLine($"kume turetilemedi, atlandi: {Path.GetFileName(dir)}");
                continue;
            }
            derived.Add(cell);
            Console.WriteLine($"{cell.ModelKey,-34} {cell.ResultClass,-12} {cell.ScoreText}  <- {RegisterSetReconciler.Label(cell)}");
            if (!string.IsNullOrWhiteSpace(cell.Detail))
            {
                Console.WriteLine($"    {cell.Detail}");
            }
        }
        if (derived.Count == 0)
        {
            Console.Error.WriteLine("turetilecek hucre yok");
            return 1;
        }

        // The backfill contains the reconciled cells, not the raw per-set cells.
        var published = CodeRegisterDeriver.Reconcile(derived);
        Console.WriteLine();
        Console.WriteLine("-- kume uzlastirmasi (karar K3) --");
        foreach (var cell in published)
        {
            Console.WriteLine($"{cell.ModelKey,-34} {cell.ResultClass,-12} ({cell.SetCount} kume)");
            Console.WriteLine($"    {cell.Detail}");
        }

        return WriteBackfill(outFile, published.Count, () => CodeRegisterDeriver.ToBackfillJson(published));
    }

    // --- usage-scan (karar K2) ---

    internal static int RunUsageScan(string[] args)
    {
        // Scans stored runs for token usage without modifying them. Every stdout.txt or
        // stdout.jsonl below each --dir counts as one run, profiled per turn, then summarised per
        // directory and optionally written as one JSON report.
        var dirs = new List<string>();
        long? window = null;
        string? outFile = null;
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--dir" when i + 1 < args.Length:
                    dirs.Add(Path.GetFullPath(args[++i]));
                    break;
                // --window is optional; without it, no over-window counts are printed or reported.
                case "--window" when i + 1 < args.Length && long.TryParse(args[++i], out var w):
                    window = w;
                    break;
                case "--out" when i + 1 < args.Length:
                    outFile = Path.GetFullPath(args[++i]);
                    break;
                default:
                    Console.Error.WriteLine($"bilinmeyen veya eksik arguman: {args[i]}");
                    return 1;
            }
        }

        // At least one --dir is required; --window and --out are optional.
        if (dirs.Count == 0)
        {
            Console.Error.WriteLine("--dir ZORUNLU (1+; kosum kumesi dizini veya kolun out koku)");
            return 1;
        }

        // The report holds one entry per directory, in command-line order, each with a summary and
        // a per-run list.
        var report = new List<object>();
        foreach (var dir in dirs)
        {
            // A missing directory stops the whole scan with exit code 1, even after earlier
            // directories have printed. The report file is not written, because that happens after
            // the loop.
            if (!Directory.Exists(dir))
            {
                Console.Error.WriteLine($"dizin yok: {dir}");
                return 1;
            }
            // The glob matches any stdout.* file, so the name filter keeps exactly the two
            // transcript names. Ordinal sorting makes the order stable across platforms.
            var stdouts = Directory.EnumerateFiles(dir, "stdout.*", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f) is "stdout.txt" or "stdout.jsonl")
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList();
            // The header count includes every transcript found, including those without usage.
            Console.WriteLine($"-- {dir}  ({stdouts.Count} kosum) --");
            var records = new List<object>();
            var withUsage = 0;
            var overRuns = 0;
            long peakAll = 0;
            var perRunMedians = new List<long>();
            foreach (var so in stdouts)
            {
                // Each file is parsed into usage points and profiled against the window. A file
                // with zero turns still gets a record but is left out of the usage statistics.
                var points = CliUsageProfile.ParsePoints(File.ReadAllText(so));
                var profile = CliUsageProfile.From(points, window);
                // The run name is the directory relative to the scanned root with forward slashes,
                // for example 'set1/R1-r1' on any OS.
                var rel = Path.GetRelativePath(dir, Path.GetDirectoryName(so)!)
                    .Replace(Path.DirectorySeparatorChar, '/');
                // Only runs with at least one turn feed the peak, the per-run medians and the
                // over-window count.
                if (profile.Turns > 0)
                {
                    withUsage++;
                    peakAll = Math.Max(peakAll, profile.PeakInputTokens!.Value);
                    perRunMedians.Add(profile.MedianInputTokens!.Value);
                    // 'is > 0' is false for null as well, so without a window no run counts as
                    // over.
                    if (profile.OverBackendTurns is > 0)
                    {
                        overRuns++;
                    }
                }
                // The per-run record mirrors the profile fields, and absent values serialise as
                // null.
                records.Add(new
                {
                    run = rel,
                    turns = profile.Turns,
                    peakInputTokens = profile.PeakInputTokens,
                    medianInputTokens = profile.MedianInputTokens,
                    overBackendTurns = profile.OverBackendTurns,
                });
                // The console row pads the run name to 44 columns; the over-window column appears
                // only when --window was given.
                Console.WriteLine($"  {rel,-44}" +
                    $" turlar={profile.Turns,4}" +
                    $"  tepe={profile.PeakInputTokens,8}" +
                    $"  medyan={profile.MedianInputTokens,8}" +
                    (window is null ? "" : $"  asimli-tur={profile.OverBackendTurns}"));
            }
            // Kosum medyanlarinin medyani: kume icin tipik tuketimi gosteren tek temsili sayi.
            perRunMedians.Sort();
            // This is the median of per-run medians. [10, 30, 20] sorts to a middle value of 20,
            // and [10, 20, 30, 40] averages 20 and 30 to 25. Long division truncates, so [10, 11]
            // gives 10, and no runs with usage gives null.
            long? tepeMedyani = perRunMedians.Count == 0
                ? null
                : perRunMedians.Count % 2 == 1
                    ? perRunMedians[perRunMedians.Count / 2]
                    : (perRunMedians[perRunMedians.Count / 2 - 1] + perRunMedians[perRunMedians.Count / 2]) / 2;
            // overBackendRuns and peakInputTokensMax are null rather than 0 when there is no
            // window or no run with usage, which keeps 'not measured' distinct from zero.
            var summary = new
            {
                runsTotal = stdouts.Count,
                runsWithUsage = withUsage,
                overBackendRuns = window is null ? (int?)null : overRuns,
                peakInputTokensMax = withUsage == 0 ? (long?)null : peakAll,
                peakInputTokensMedianOfRunMedians = tepeMedyani,
            };
            // The over-window run count is shown out of runs with usage, such as 2/7, not out of
            // all runs.
            Console.WriteLine($"  == kosum={summary.runsTotal} usage'li={withUsage} tepe-max={summary.peakInputTokensMax} medyan-medyani={tepeMedyani}" +
                (window is null ? "" : $" pencere={window} ASIMLI-KOSUM={overRuns}/{withUsage}"));
            Console.WriteLine();
            report.Add(new
            {
                dir = dir.Replace(Path.DirectorySeparatorChar, '/'),
                summary,
                runs = records,
            });
        }

        // The JSON report is optional. It records the window, the UTC generation time, and every
        // directory's summary and runs, indented.
        if (outFile is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outFile)!);
            File.WriteAllText(outFile, JsonSerializer.Serialize(
                new { window, generatedAtUtc = DateTime.UtcNow, dirs = report },
                new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"rapor -> {outFile}");
        }

        // The scan succeeds regardless of how many runs exceeded the window; it only reports.
        return 0;
    }

    /// <summary>
    /// Letters and digits are lower-cased and every other character becomes '-', one for one with
    /// no collapsing, so 'a  b/C' becomes 'a--b-c'.
    /// </summary>
    internal static string Slug(string value) =>
        new(value.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());
}
