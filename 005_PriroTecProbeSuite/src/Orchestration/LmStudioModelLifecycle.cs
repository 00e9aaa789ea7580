using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// <see cref="LmStudioModelLifecycle"/> — the loader the probe timeline already
/// talks to (<c>ProbeTimelineLifecycle</c>) — behind <see cref="IModelLifecycle"/>,
/// delegating straight through. The lifecycle is unchanged; this only moves the
/// body's call site off the concrete class onto the interface.
/// </summary>
public sealed class LmStudioModelLifecycleAdapter : IModelLifecycle
{
    private readonly LmStudioModelLifecycle _inner;

    public LmStudioModelLifecycleAdapter(LmStudioModelLifecycle inner) => _inner = inner;

    public Task<LmStudioLoadResult> LoadAsync(
        string modelKey,
        long? contextLength = null,
        bool? flashAttention = null,
        CancellationToken ct = default) =>
        _inner.LoadAsync(modelKey, contextLength, flashAttention, ct);

    public Task<IReadOnlyList<LmStudioLoadedInstance>> ListLoadedAsync(CancellationToken ct = default) =>
        _inner.ListLoadedAsync(ct);

    public Task<int> UnloadAllAsync(CancellationToken ct = default) => _inner.UnloadAllAsync(ct);
}
