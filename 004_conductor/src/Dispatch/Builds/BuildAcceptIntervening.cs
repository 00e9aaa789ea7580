using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// 記録済み accepted commit より新しく、現在解決先 branch 先端へ含まれる commit。
/// <c>Commits</c> は有限集合報告で、<c>Total</c> は trim 前の件数。
/// series を読めないときは <c>Absence</c> を持ち、<c>Commits</c>/<c>Total</c>
/// は null のままにしてゼロ件を装わない。具体的な理由は internal stable key。
/// </summary>
public sealed record BuildAcceptIntervening(
    string Range,
    IReadOnlyList<string>? Commits = null,
    int? Total = null,
    string? Absence = null)
{
    public const int MaxReported = 10;

    /// <summary>人が読む 1 行。</summary>
    public string Describe()
    {
        if (Commits is null || Total is null)
            return ConductorMessages.Text("build.accept.intervening.unread", ("range", Range),
                ("reason", Absence ?? ConductorMessages.Text("build.report.no.reason")));
        if (Total == 0)
            return ConductorMessages.Text("build.accept.intervening.none", ("range", Range));
        string trimmed = Total > Commits.Count
            ? " " + ConductorMessages.Text("build.report.trimmed", ("count", Commits.Count))
            : string.Empty;
        return ConductorMessages.Text("build.accept.intervening",
            ("range", Range), ("total", Total), ("trimmed", trimmed),
            ("commits", string.Join(" ; ", Commits)));
    }
}
