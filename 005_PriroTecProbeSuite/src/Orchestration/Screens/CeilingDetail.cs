using System.Collections.Generic;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// The ceiling goal's detail bundle — exactly what lands in
/// <c>ceiling-{model}-{ts}.json</c> (detail §2). Carrying it in the state makes the
/// detail survive a wall-clock timeout, with the fold's partial-result machinery.
/// </summary>
public sealed record CeilingDetail(
    CeilingGateSnapshot Gates,
    DiskConfigView DiskConfig,
    CeilingResult Result,
    IReadOnlyList<CeilingWindowProbe> Trail,
    /// <summary>The request-hashing host's in-effect hardware signature; null only when unmeasured.</summary>
    HardwareSignature? Hardware = null);
