/*
 * Handles an HTTP import request by passing the body to the import service and returning its
 * result through ProbeHttp.Ok.
 */
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

public static class ProbeLedgerImportEndpoint
{
    public static IResult PostImport(ImportProbeLedgerBody body, ProbeLedgerImportService imports)
        => ProbeHttp.Ok(imports.Import(body));
}

/// <summary>
/// Request body naming the source path to import from.
/// </summary>
public sealed record ImportProbeLedgerBody(string SourcePath);
