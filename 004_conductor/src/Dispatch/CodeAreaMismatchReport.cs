using PriroTec.Conductor.Errors;
using PriroTec.Conductor.ProbeContracts;
namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The validator-side conformance report for a dispatch (<c>code_area</c> reconcile):
/// probe-measured touch set vs the dispatch's <c>expectedPaths</c> (U1 RESOLVED). Conductor
/// computes it (Doctrine 05); <see cref="Items"/> IS the offender list by construction — NO
/// <c>empty</c> nickname across the seam; an unmeasured dispatch is ALWAYS a non-empty
/// <see cref="Failure"/>, never a clean pass. The Executor _can_ audit-and-flag this from this
/// payload, but is structurally barred from declaring success on it (the reference-monitor
/// property; evidence.code_area).
/// </summary>
public sealed record CodeAreaMismatchReport(
    // No-nicknames-across-the-seam: the offender LIST is the only empty signal AND the
    // wire. A null/absent key means NO MEASUREMENT (probe unreachable — Failure names
    // it), so the offender list can never be silently favourable to "a clean pass".
    // No `JsonIgnore(WhenWritingNull)`: the null IS the unmeasured sentinel and must
    // cross the wire (SystemTextJsonSentinelAudit hard-register class).
    IReadOnlyList<CodeAreaMismatch>? Items,
    string Failure)
{
    /// <summary>True iff this report carries a real touch-set measurement (Items non-null).</summary>
    public bool Measured => Items is not null;

    /// <summary>Coded mirror of <see cref="Failure"/> (minted by whoever produced the unmeasured result).</summary>
    public CodedError? FailureCoded { get; init; }

    /// <summary>A report for a dispatch whose touch set could NOT be measured (no Items — never clean).</summary>
    public static CodeAreaMismatchReport NotMeasured(string failure) => new(null, failure);
}
