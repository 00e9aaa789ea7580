using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>One record's resolved rows and build scope.</summary>
public sealed record WorktreeScopeRecordSteps(
    WorktreeScopeMatch Record,
    IReadOnlyList<WorktreeScopeStepCoverage> Steps,
    IReadOnlyList<string> SurfaceProjects);
