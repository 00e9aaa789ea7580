namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// The canonical measurement-axis vocabulary — the public-8, surviving ids after
/// noise-5a's object refactor RETIRED the four-eyes axis<br/>
/// (<c>probe-findings</c> <c>heterogeny-2026-07-19-sweep.md</c> §5: «nitelik/topoloji,
/// tavan/kod, girdi/disiplin, kabiliyet/dispatch, tavan/review — tümü tür deneyi
/// olmanın yetisiyle emekli»):
/// <list type="bullet">
/// <item><description><c>kabiliyet/dispatch</c> — csharp-dispatch-* + fsharp-dispatch-* can templates; career dispatch task rows</description></item>
/// <item><description><c>kabiliyet/kod</c> — múhür:csharp/fsharp kanıt-farkındalığı</description></item>
/// <item><description><c>kabiliyet/review</c> — review-cli ham kapı tavanı</description></item>
/// <item><description><c>tavan/review</c> — review kart-kanıt tavanı</description></item>
/// <item><description><c>yol</c> — path-*</description></item>
/// <item><description><c>girdi/disiplin</c> — prompt-surface-* can templates; prompt-overhead cells</description></item>
/// <item><description><c>nitelik/topoloji</c> — oyun-bozma-* + review-deger-adimi-* kart-evrim omurgası</description></item>
/// <item><description><c>tavan/kod</c> — mühür-kodkabı-* + mühür-gecis + mühür-payda</description></item>
/// </list>
/// Historical trial results still carry the legacy single-letter ids (<c>A</c>, <c>B</c>,
/// <c>C</c>, <c>C-CLI</c>, <c>D</c>, <c>D-CLI</c>, <c>E</c>, <c>E-CLI</c>, <c>D-loc</c>,
/// <c>D-REST</c>, <c>ECLI</c>, <c>E-ham</c>, <c>E-ham-API</c>); <see cref="Normalize"/>
/// maps those onto the canonical vocabulary at ingest (the retirement).
/// </summary>
public static class MeasurementAxisIds
{
    // The canonical vocabulary after noise-5a (heterogeny-2026-07-19) — the four-eyes
    // axis RETIRED: its templates as capacity experiments (can = tür) are going; the
    // public-8 the suite actually measures NOW. Historical trial results still carry
    // the pre-5 ids; <see cref="Aliases"/> maps them.
    public const string KabiliyetDispatch = "kabiliyet/dispatch";
    public const string KabiliyetKod = "kabiliyet/kod";
    public const string KabiliyetReview = "kabiliyet/review";
    public const string TavanReview = "tavan/review";
    public const string Yol = "yol";
    public const string GirdiDisiplin = "girdi/disiplin";
    public const string NitelikTopoloji = "nitelik/topoloji";
    public const string TavanKod = "tavan/kod";

    /// <summary>The eight axes measured now (noise-5a: the four-eyes axis retired).</summary>
    public static IReadOnlyCollection<string> Canonical => CanonicalSet;

    /// <summary>The axes retired by noise-5a — their templates as capacity experiments.</summary>
    public static IReadOnlyCollection<string> Retired => RetiredSet;

    public static bool IsRetired(string? axis) =>
        TryNormalize(axis, out var canonical) && RetiredSet.Contains(canonical);

    /// <summary>Historical id → canonical id (for reading pre-5/pre-5a results).</summary>
    public static IReadOnlyDictionary<string, string> LegacyAliases => Aliases;

    public static bool IsCanonical(string? axis) => CanonicalSet.Contains(axis!);

    public static bool TryNormalize(string? axis, out string canonical)
    {
        canonical = axis?.Trim() ?? "";
        if (canonical.Length == 0)
        {
            return false;
        }

        if (CanonicalSet.TryGetValue(canonical, out var matched))
        {
            canonical = matched;
            return true;
        }

        if (!Aliases.TryGetValue(canonical, out var legacy))
        {
            return false;
        }

        canonical = legacy;
        return true;
    }

    /// <summary>The canonical id; an unknown axis comes back trimmed as given.</summary>
    public static string Normalize(string? axis)
    {
        TryNormalize(axis, out var canonical);
        return canonical;
    }

    public static bool SameAxis(string? a, string? b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        // noise-5a: the four-eyes axis retired — its templates as capacity experiments
        // (a can template = a tür) are going per the noise-lane owner decision
        // (heterogeny-2026-07-19). Kept here ONLY so pre-5a embedded summaries still read.
        ["A"] = KabiliyetDispatch, // csharp-dispatch-* → dispatch ("how", 5a)
        ["C-CLI"] = KabiliyetKod,
        ["D"] = TavanReview, // 4-eyes cli-detail* → review (سؤال-2, 5a)
        ["D-REST"] = TavanReview,
        ["D-loc"] = TavanReview,
        ["D-CLI"] = KabiliyetReview, // 4-eyes review-cli → review (سؤال-2, 5a)
        ["E-CLI"] = Yol,
        ["ECLI"] = Yol,
        ["E-REST"] = Yol,
        ["E-loc"] = Yol,
        // Pre-5/pre-5a public-5 ids — kept so older trial results still read.
        ["E"] = GirdiDisiplin, // board static disiplin axis → prompt-surface-* (surface = input)
        ["E-ham"] = GirdiDisiplin,
        ["E-ham-API"] = GirdiDisiplin,
        ["B"] = NitelikTopoloji,
        ["C"] = TavanKod,
    };

    private static readonly HashSet<string> CanonicalSet = new(StringComparer.OrdinalIgnoreCase)
    {
        KabiliyetDispatch,
        KabiliyetKod,
        KabiliyetReview,
        Yol,
        GirdiDisiplin,
        NitelikTopoloji,
        TavanKod,
        TavanReview,
    };

    private static readonly HashSet<string> RetiredSet = new(StringComparer.OrdinalIgnoreCase)
    {
        NitelikTopoloji,
        TavanKod,
        GirdiDisiplin,
        KabiliyetDispatch,
        TavanReview,
    };
}
