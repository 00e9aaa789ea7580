namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// One path's naming under the board's vocabulary deal (noise-3: path = function;
/// <list type="bullet">
/// <item><description><c>probe-findings</c> §4.5 — path-2/3/4 are kılavuz katmanı</description></item>
/// <item><description><c>path-1</c> — kurallar katmanı (CLAUDE.md/RULES.md hafta boyu)</description></item>
/// <item><description><c>path-2</c> — kılavuz katmanı (ttl=task)</description></item>
/// <item><description><c>path-3</c> — yerel rehber katmanı (.axbench-guide.md)</description></item>
/// <item><description><c>path-4</c> — dış kart katmanı (axbench-card)</description></item>
/// </list>
/// </summary>
public sealed record PathNaming(string Canonical, string LegacyLabel, PathFunction Function);
