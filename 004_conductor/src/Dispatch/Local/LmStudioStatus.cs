using System.Collections.Generic;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>The <c>lm_studio_status</c> result. <c>Models</c> and <c>Loaded</c> are null
/// when the server is not running; <c>Detail</c> echoes the probe's reason.</summary>
public sealed record LmStudioStatusView(
    string State,
    string Address,
    int? Models,
    int? Loaded,
    string Detail,
    IReadOnlyList<LoadedModelWindowView> LoadedModels);
