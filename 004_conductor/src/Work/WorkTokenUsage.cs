namespace PriroTec.Conductor.Work;

// Saglayicinin bildirdigi token sayilari; bildirilmeyen null kalir (0 degil).
public sealed record WorkTokenUsage(long? Input, long? Output);
