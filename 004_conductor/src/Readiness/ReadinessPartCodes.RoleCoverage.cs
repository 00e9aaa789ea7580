namespace PriroTec.Conductor.Readiness;

/// <summary>The <see cref="CodedPart"/> codes a role-coverage readiness item's parts array may carry.</summary>
public static class RoleCoveragePartCodes
{
    /// <summary>The role-coverage row: one part per required role, naming who covers it and from where.</summary>
    public const string Row = "turn.readiness.role.coverage.part.row";

    /// <summary>Per-role coverage detail for a role whose coverage fell short.</summary>
    public const string Partial = "turn.readiness.role.coverage.part.partial";

    /// <summary>Every code defined in this class.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Row,
        Partial,
    ];
}
