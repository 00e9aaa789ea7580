/*
 * Five error categories; the later aliases reuse Rejected's or Instrument's value, so they compare
 * equal to them.
 */
namespace PriroTec.Conductor.Errors;

public enum ConductorErrorKind
{
    Rejected,
    NotFound,
    Conflict,
    Upstream,
    Instrument,
    // Cagiranlarin kullandigi ayni anlamli adlar
    InvalidArgument = Rejected,
    Request = Rejected,
    ExecutionFailed = Rejected,
    Config = Instrument,
    Failed = Instrument
}
