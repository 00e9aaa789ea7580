namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>Blok içi note tohumları -- kodlar <see cref="ProbeNoteCodes"/> üzerinde.</summary>
public static class ProbeBlockNotes
{
    /// <summary>nvidia-smi okunamadı (L-1: /proc/meminfo'nun GPU karşılığı).</summary>
    public static CodedNote GpuUnread(string error) => CodedNote.Of(
        ProbeNoteCodes.Screen.GpuUnread,
        "GPU durumu okunamadi: " + error,
        ("error", error));

    /// <summary>GPU attempts deneme sonunda hâlâ yüklü örnek .</summary>
    public static CodedNote GpuBusy(int attempts) => CodedNote.Of(
        ProbeNoteCodes.Screen.GpuBusy,
        $"GPU bosaltilamadi ({attempts} deneme sonunda hala yuklu ornek var)",
        ("attempts", attempts));

    public static CodedNote DriveLoadStatus(long context, string status) => CodedNote.Of(
        ProbeNoteCodes.Screen.DriveLoadStatus,
        $"yuklenmedi@{context} (status: {status}) -- R-1 CEVAPSIZ, surulebilirlik olculemedi",
        ("context", context), ("status", status));

    public static CodedNote DriveLoadFailed(long context, string error) => CodedNote.Of(
        ProbeNoteCodes.Screen.DriveLoadFailed,
        $"yuklenmedi@{context}: {error} -- R-1 CEVAPSIZ, surulebilirlik olculemedi",
        ("context", context), ("error", error));

    public static CodedNote DriveCliFailed(string error) => CodedNote.Of(
        ProbeNoteCodes.Screen.DriveCliFailed,
        "claude CLI baslatilamadi: " + error,
        ("error", error));

    /// <summary>Taban penceresinde sansürlenen ölçüm.</summary>
    public static CodedNote CeilingBaselineCensored(string why) => CodedNote.Of(
        ProbeNoteCodes.Screen.CeilingBaselineCensored,
        "taban penceresinde olcum sansurlendi: " + why,
        ("why", why));

    public static CodedNote CeilingTopCensored(string why) => CodedNote.Of(
        ProbeNoteCodes.Screen.CeilingTopCensored,
        "arama ustunde olcum sansurlendi -- tavan BELIRSIZ, dusus olarak OKUNMAZ: " + why,
        ("why", why));

    /// <summary>Bellek tabanı -- boş bellek eşiğin altındaysa ölçüm AÇILMAZ.</summary>
    public static CodedNote EffortMemoryLow(long freeMib, long minMib) => CodedNote.Of(
        ProbeNoteCodes.Screen.EffortMemoryLow,
        $"bos sistem bellegi {freeMib} MiB < {minMib} MiB -- efor olcumu ACILMADI (bellek baskisi, hukum degil)",
        ("freeMib", freeMib), ("minMib", minMib));

    public static CodedNote EffortLoadStatus(long context, string status) => CodedNote.Of(
        ProbeNoteCodes.Screen.EffortLoadStatus,
        $"yuklenmedi@{context} (status: {status}) -- efor olculemedi",
        ("context", context), ("status", status));

    public static CodedNote EffortLoadFailed(long context, string error) => CodedNote.Of(
        ProbeNoteCodes.Screen.EffortLoadFailed,
        $"yuklenmedi@{context}: {error} -- efor olculemedi",
        ("context", context), ("error", error));

    /// <summary>Metin bileşimi: kol adları parametre.</summary>
    public static CodedNote EffortCensored(IReadOnlyList<string> arms) => CodedNote.Of(
        ProbeNoteCodes.Screen.EffortCensored,
        "sansurlu kol (" + string.Join(", ", arms) + ") varken ayrisan iki deger bulunamadi -- ETKISIZ denemez, efor OLCULEMEDI",
        ("arms", arms.ToArray()));

    /// <summary>nvidia-smi başlatılamadı (PATH'te yok vb.) -- L-1 alt hali.</summary>
    public static CodedNote GpuExecFailed(string executable, string error) => CodedNote.Of(
        ProbeNoteCodes.Hardware.GpuExecFailed,
        executable + " calistirilamadi: " + error,
        ("executable", executable), ("error", error));

    /// <summary>nvidia-smi sıfır olmayan çıkış (sürücü/donanım hatası) -- L-1 alt hali.</summary>
    public static CodedNote GpuExit(string executable, int exitCode, string error) => CodedNote.Of(
        ProbeNoteCodes.Hardware.GpuExit,
        $"{executable} hata verdi (exit {exitCode}): {error}",
        ("executable", executable), ("exitCode", exitCode), ("error", error));

    /// <summary>Çıktı ayrıştırılamadı.</summary>
    public static CodedNote GpuUnparsed(string executable, int fieldCount, string line) => CodedNote.Of(
        ProbeNoteCodes.Hardware.GpuUnparsed,
        $"{executable} ciktisi {fieldCount} alana ayristirilamadi: '{line}'",
        ("executable", executable), ("fieldCount", fieldCount), ("line", line));

    /// <summary>Boş çıktı.</summary>
    public static CodedNote GpuEmpty(string executable) => CodedNote.Of(
        ProbeNoteCodes.Hardware.GpuEmpty,
        executable + " hicbir cihaz bildirmedi (cikti bos)",
        ("executable", executable));

    public static CodedNote MemoryUnread(string type) => CodedNote.Of(
        ProbeNoteCodes.Hardware.MemoryUnread,
        "sistem bellegi okunamadi: " + type,
        ("type", type));

    /// <summary>Bellek alanları anlamsız (MemTotal=0, hata DEĞİL eşik kaydı).</summary>
    public static CodedNote MemoryInvalid(long bytes) => CodedNote.Of(
        ProbeNoteCodes.Hardware.MemoryInvalid,
        $"sistem bellegi anlamsiz dondu: {bytes}",
        ("bytes", bytes));

    /// <summary>probe-suite icerik notlari (d-review notu 4).</summary>
    public static CodedNote ReviewBaselineUnpinnedScore() => CodedNote.Of(ProbeNoteCodes.Score.ReviewBaselineUnpinned, "taban pinlenemedi");
    /// <summary>d-review K6: taban ref'i pinlenemedi -- koşum AÇILMAZ.</summary>
    public static CodedNote ReviewBaselineUnpinned(string baselineRef) => CodedNote.Of(
        ProbeNoteCodes.Axis.ReviewBaselineUnpinned,
        "taban ref '" + baselineRef + "' SHA'ya cozulemedi -- kosum ACILMADI (enstruman engeli, cerceve K6-D).",
        ("baselineRef", baselineRef));
    /// <summary>d-review K4: vaka filtresiyle daraltılmış set koşumu.</summary>
    public static CodedNote ReviewPartial(int selected, int total) => CodedNote.Of(
        ProbeNoteCodes.Axis.ReviewPartial,
        $"KISMI SET ({selected}/{total} vaka) -- arastirma kosumu, hucre uretmez (d-review K4).",
        ("selected", selected), ("total", total));
    public static CodedNote CodePrecheckScore() => CodedNote.Of(ProbeNoteCodes.Score.CodePrecheck, "taban-suite on-kontrolu");
    public static CodedNote CodePrecheckWorkspace(string block) => CodedNote.Of(
        ProbeNoteCodes.Axis.CodePrecheckWorkspace,
        "on-kontrol calisma alani acilamadi: " + block,
        ("block", block));
    public static CodedNote CodePrecheckSuite(string block) => CodedNote.Of(
        ProbeNoteCodes.Axis.CodePrecheckSuite,
        "taban suite kosulamadi: " + block,
        ("block", block));
    /// <summary>d-code T3 KIRMIZI YOLU; <paramref name="baselineRef"/> pinlenmiş taban ref'idir.</summary>
    public static CodedNote CodePrecheckRed(string baselineRef, string log) => CodedNote.Of(
        ProbeNoteCodes.Axis.CodePrecheckRed,
        "TABAN suite dusuk (taban " + baselineRef + ") -- model cagrilmadi; hata enstrumanindir, adaya yazilmaz. Tipik sebep: cone-disi tests referansi (debt ccode-cone-tests-coupling). " + log,
        ("baselineRef", baselineRef), ("log", log));
}
