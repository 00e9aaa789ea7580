namespace PriroTec.Conductor.Work;

// Ajan durumlari: lane holder durumlari, dikkat isteyenden calisana oncelik sirasiyla.
public static class WorkAgentStatus
{
    public static readonly IReadOnlyList<string> Precedence =
        ["kilitli", "olculemedi", "koordinator-bekliyor", "build-bekliyor", "calisiyor"];

    // Ajan durumu lane holder durumunun kendisidir; bilinmeyen durum da oldugu gibi tasinir.
    public static string Of(string laneStatus) => laneStatus;
}
