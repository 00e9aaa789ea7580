using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>The engine's own declaration of the effort values it supports, together with the
/// efforts it accepted outside that set.</summary>
public sealed record EffortEngineDeclaration(
    IReadOnlyList<string> Supported,
    IReadOnlyList<string> AcceptedOutside)
{
    /// <summary>Extraction from the recordings: the first non-empty engine reading
    /// [EffortSample.EngineSupported] is the declaration; without one there is none.</summary>
    public static EffortEngineDeclaration? From(IReadOnlyList<EffortSample> samples, IReadOnlyList<EffortArm> arms)
    {
        IReadOnlyList<string>? supported = samples.Select(s => s.EngineSupported)
            .FirstOrDefault(l => l is { Count: > 0 });
        if (supported is null) return null;
        return new EffortEngineDeclaration(supported,
            [.. arms.Where(a => a.Reaction == "kabul" && !supported.Contains(a.Effort, StringComparer.Ordinal))
                .Select(a => a.Effort)]);
    }
}
