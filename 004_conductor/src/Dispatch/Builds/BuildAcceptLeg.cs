namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// post-review <c>build.accept</c> の 1 leg。確定済み commit と
/// 子 job を取得したか、取得できなかった理由か。
/// <c>Absence</c> は <c>build.report.no.job</c> 等の安定 key で、報告境界でのみ解決する。
/// </summary>
public sealed record BuildAcceptLeg(string Commit, string? JobId = null, string? Absence = null);
