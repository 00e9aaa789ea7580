namespace PriroTec.Conductor.Dispatch;

/// <summary>Taban dalinin origin'e gore hazirligi; Detail olculemeyen ya da takilan durumun nedeni.</summary>
public sealed record OriginBranchReadiness(OriginBranchState State, int Behind, int Ahead, string? Detail);
