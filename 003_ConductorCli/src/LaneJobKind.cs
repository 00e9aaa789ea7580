namespace PriroTec.Conductor.Cli;

/// <summary>Serit isinin turu: <c>builds wait</c> ile <c>locks wait</c> ayni bekleme hattini kullanir; fark fiil, yol parcasi ve
/// hizmetin "is yok" kodudur.</summary>
internal sealed record LaneJobKind(string Verb, string Segment, string NotFoundCode)
{
    public static readonly LaneJobKind Build = new("builds wait", "builds", "build.not.found");
    public static readonly LaneJobKind Lock = new("locks wait", "locks", "lane.lock.not.found");
    public static readonly IReadOnlyList<LaneJobKind> All = [Build, Lock];
}
