using PriroTec.LmStudio;
using Ledger.Cli;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>LM Studio katalogunun son olculen hali: model anahtarlari ve okuma ani.</summary>
public sealed record LmStudioCatalogSnapshot(IReadOnlyList<string> ModelKeys, DateTimeOffset ReadAt);
