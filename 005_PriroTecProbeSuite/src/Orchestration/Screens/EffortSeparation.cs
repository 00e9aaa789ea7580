namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Effort kollarını, hacimleri en az bir soruda ayrılabilen sınıflara göre değerlendirir.
/// </summary>
/// <remarks>
/// Karar kuralı: <c>kullanılabilir = en az iki ayrılabilir sınıf</c>.
/// </remarks>
public static class EffortSeparation
{
    /// <summary>
    /// Temiz kolları ayrılabilir sınıflara böler. En az iki sınıf varsa KULLANILABILIR, yoksa sansürlü kol varsa OLCULEMEDI, değilse ETKISIZ döner.
    /// </summary>
    public static EffortJudgment Judge(IReadOnlyList<EffortArm> arms)
    {
        var clean = arms.Where(a => a.Status == "temiz").ToList();
        var unclean = arms.Where(a => a.Status == "uyari").Select(a => a.Effort).ToList();
        var censored = arms.Where(a => a.Status == "sansurlu").Select(a => a.Effort).ToList();
        var separable = clean.Where(a => clean.Any(b => !ReferenceEquals(a, b) && Separated(a, b))).ToList();
        var undetermined = clean.Except(separable).Select(a => a.Effort).ToList();
        var classes = OrderedClasses(separable);
        var verdict = classes.Count >= 2 ? "KULLANILABILIR" : censored.Count > 0 ? "OLCULEMEDI" : "ETKISIZ";
        return new(verdict, verdict == "KULLANILABILIR" ? classes : [], undetermined, unclean, censored);
    }

    /// <summary>
    /// İki arm'ın <c>volume</c> sınıfları en az bir sorudan ayrılabiliyor mu.
    /// </summary>
    public static bool Separated(EffortArm a, EffortArm b) =>
        a.Questions.Any(qa => qa.Volume is { } va
                              && b.Questions.FirstOrDefault(qb => qb.Question == qa.Question)?.Volume is { } vb
                              && va.DisjointFrom(vb));

    /// <summary>Ayrılabilir arm'ları verilen sırayla sınıflarına ayırır.</summary>
    /// <remarks>
    /// Son sınıfın hiçbir üyesinden ayrılamayan arm o sınıfa katılır; aksi halde yeni bir sınıf açar.
    /// </remarks>
    private static List<IReadOnlyList<string>> OrderedClasses(IReadOnlyList<EffortArm> arms)
    {
        var classes = new List<List<EffortArm>>();
        foreach (var arm in arms)
            if (classes.Count > 0 && !classes[^1].Any(member => Separated(member, arm))) classes[^1].Add(arm);
            else classes.Add([arm]);
        return classes.Select(c => (IReadOnlyList<string>)new System.Collections.Generic.List<string>(c.Select(a => a.Effort))).ToList();
    }
}
