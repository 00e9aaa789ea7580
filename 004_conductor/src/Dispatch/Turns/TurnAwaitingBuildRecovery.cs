namespace PriroTec.Conductor.Dispatch.Turns;

// Yeniden baslatmada build bekleyen turlar: beklemesi surdurulenler ve birakilanlar.
public sealed record TurnAwaitingBuildRecovery(IReadOnlyList<string> Settled, IReadOnlyList<string> Releases);
