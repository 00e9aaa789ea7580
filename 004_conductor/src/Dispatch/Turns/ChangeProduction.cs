namespace PriroTec.Conductor.Dispatch.Turns;

// Is tipi kod agacina yazar mi: inceleme, kapanis ve analiz yazmaz; tipi bilinmeyen is yazar sayilir.
public static class ChangeProduction
{
    private static readonly HashSet<string> NoCode = new(StringComparer.OrdinalIgnoreCase)
    {
        EffectiveProfile.ReviewWorkType, EffectiveProfile.ClosureWorkType, "analysis",
    };

    public static bool ProducesCode(string? workType) => workType is null || !NoCode.Contains(workType.Trim());
}
