/*
 * Declares three async model operations: a load by model key with optional context length and
 * flash-attention values returning LmStudioLoadResult, a list of loaded instances, and an unload
 * returning an int.
 */
using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>Ekranlarin ve kosularin kullandigi yukleme/bosaltma yuzu.</summary>
public interface IModelLifecycle
{
    Task<LmStudioLoadResult> LoadAsync(string modelKey, long? contextLength = null, bool? flashAttention = null, CancellationToken ct = default);

    Task<IReadOnlyList<LmStudioLoadedInstance>> ListLoadedAsync(CancellationToken ct = default);

    Task<int> UnloadAllAsync(CancellationToken ct = default);
}
