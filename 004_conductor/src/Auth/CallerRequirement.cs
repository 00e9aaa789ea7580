namespace PriroTec.Conductor.Auth;

/// <summary>Bir endpoint'in cagirandan istedigi yetki.</summary>
public enum CallerRequirement
{
    Open,
    Coordinate,
    CoordinateOrSandbox,
    Operator,
    ToolDecides,
}
