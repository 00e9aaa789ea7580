/*
 * Handles the derive request by passing the body to ProbeDeriveService.Derive and returning the
 * result through ProbeHttp.Ok. The records describe the request (run ids, optional axis and
 * evidence reference) and the report's counts, cells and problems.
 */
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

public static class ProbeDeriveEndpoint
{
    public static IResult PostDerive(DeriveRegisterBody body, ProbeDeriveService derive) =>
        ProbeHttp.Ok(derive.Derive(body));
}

public sealed record DeriveRegisterBody(
    IReadOnlyList<string> RunIds, string? Axis = null, string? EvidenceRef = null);

public sealed record DeriveReportView(
    int Imported, int Skipped, int RefusedTraceless, int RefusedDemotion,
    IReadOnlyList<DerivedCellView> Cells, IReadOnlyList<string> Problems);
