namespace PriroTec.Conductor.Probes;

/// <summary>
/// What holds (and what is waiting on) the GPU, as the Conductor UI shows it,
/// with the diagnostic fields the dashboard renders.
/// </summary>
public sealed record GpuStatusView(
    bool Busy,
    string HolderKind,
    string HolderId,
    string HolderDetail,
    DateTimeOffset? Since,
    int Waiting,
    string? HolderModel = null,
    string? HolderSubject = null);
