namespace PriroTec.Conductor.Dispatch.Turns;

// Bir kullanim grubu: anahtari (tur, faz, gorev, serit ya da model), kapsami, jetonlari, ilk kapanisi.
public sealed record TurnUsageGroup(string Key, TurnUsageCoverage Coverage, TurnUsageTokens Tokens, DateTimeOffset? FirstClosedAt);
