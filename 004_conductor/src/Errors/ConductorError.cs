namespace PriroTec.Conductor.Errors;

public enum ConductorErrorKind
{
    Rejected,
    NotFound,
    Conflict,
    Upstream,
    Instrument
}
