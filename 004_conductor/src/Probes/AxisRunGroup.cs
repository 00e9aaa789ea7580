using System.Collections.Generic;

namespace PriroTec.Conductor.Probes;

/// <summary>One axis's run-id group in the campaign's fixed order.</summary>
public sealed record AxisRunGroup(string Axis, IReadOnlyList<string> RunIds);
