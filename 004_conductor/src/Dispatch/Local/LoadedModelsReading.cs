using PriroTec.LmStudio;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>Yuklu modeller; katalog okunamadiysa null.</summary>
public sealed record LoadedModelsReading(IReadOnlyList<LmStudioModelInfo>? Models);
