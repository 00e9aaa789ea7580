using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Diagnostics;

/// <summary>
/// Whether an exception is one a surface's outermost boundary expects and answers — a named stop, or
/// the transport's own account of why a request is not an answer — so that its occurrence does not escalate the response.
/// Everything not named here still propagates as the bug it is.
/// </summary>
public static class ExpectedFailures
{
    /// <summary>
    /// The types: Win32Exception (a tool that cannot be started); IOException and UnauthorizedAccessException
    /// (a file or directory that is absent, locked or forbidden); DbException (a database read that fails);
    /// ConductorException (its own stops); HttpRequestException (a service that cannot be reached);
    /// JsonException (a body that is not the shape the caller decodes into); ContentFormatException (content
    /// whose format is wrong); ProbeInputException (a report that cannot be checked mechanically).
    /// </summary>
    public static bool IsExpected(Exception ex) =>
        ex is System.ComponentModel.Win32Exception
           or System.IO.IOException
           or UnauthorizedAccessException
           or System.Data.Common.DbException
           or ConductorException
           or System.Net.Http.HttpRequestException
           or System.Text.Json.JsonException
           or ContentFormatException
           or PriroTec.ProbeSuite.Orchestration.ProbeInputException;

    /// <summary>As <see cref="IsExpected(Exception)"/>, plus cancellation the caller did not ask for.
    /// Cancellation the caller chose is the caller's own outcome and propagates.</summary>
    /// <remarks>Only the caller's token decides this.</remarks>
    public static bool IsExpected(Exception ex, CancellationToken callerToken) =>
        IsExpected(ex) || (ex is OperationCanceledException && !callerToken.IsCancellationRequested);
}
