/*
 * Turns unhandled exceptions into RFC 9457 problem responses and logs each one at a level chosen
 * by its outcome. TryHandleAsync maps the exception through ToProblem, logs it, and writes through
 * IProblemDetailsService unless the response has already started. A ConductorException is mapped
 * by its Kind. HttpRequestException and HttpClient timeouts become upstream.request.failed, and
 * anything else becomes conductor.unexpected with status 500. The public WriteAsync lets endpoints
 * send a ready-made problem through the same write path.
 */
using System.Net;
using PriroTec.Conductor.Diagnostics;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace PriroTec.Conductor.Errors;

/// <summary>
/// Yakalanmamış istisnalar için RFC 9457 problem detayı üretir:
/// <c>title</c>/<c>status</c>/<c>detail</c> + conductor sözleşmesi için uzantı
/// üyeleri.
/// </summary>
public sealed class ConductorExceptionHandler(IProblemDetailsService problemDetails, ILogger<ConductorExceptionHandler> logger) : IExceptionHandler
{
    public const string UnexpectedCode = "conductor.unexpected";
    public const string UpstreamRequestFailedCode = "upstream.request.failed";

    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        // İstemci bağlantısı zaten düştüyse iptal bir hata değildir; yanıt yazılmaz.
        if (exception is OperationCanceledException && httpContext.RequestAborted.IsCancellationRequested)
        {
            return true;
        }

        var problem = ToProblem(exception);
        // Logging runs before the HasStarted check, so a failure is still logged when no body can
        // be written and false hands it back to the pipeline.
        Log(exception, problem);
        if (httpContext.Response.HasStarted)
        {
            // Yanıt akışı başlamış; problem detayı artık yazılamaz.
            return false;
        }
        await WriteAsync(problemDetails, httpContext, problem, exception);
        return true;
    }

    /// <summary>
    /// Endpoint'lerin hazır bir problem detayını aynı yolla yazabilmesi için;
    /// exception→problem eşlemesi <see cref="ToProblem"/>'dedir.
    /// </summary>
    public static ValueTask WriteAsync(HttpContext httpContext, ProblemDetails problem)
        => WriteAsync(httpContext.RequestServices.GetRequiredService<IProblemDetailsService>(), httpContext, problem, null);

    private static ValueTask WriteAsync(IProblemDetailsService service, HttpContext httpContext, ProblemDetails problem, Exception? exception)
    {
        // The status code is set before the body is written. A problem without a Status, such as
        // one passed in by an endpoint, falls back to 500.
        httpContext.Response.StatusCode = problem.Status ?? (int)HttpStatusCode.InternalServerError;
        return service.WriteAsync(new ProblemDetailsContext
        {
            HttpContext = httpContext,
            ProblemDetails = problem,
            Exception = exception,
        });
    }

    public static ProblemDetails ToProblem(Exception exception)
    {
        if (exception is ConductorException typed)
        {
            return FromTyped(typed);
        }

        // Transport arızaları (durum kodlu ya da kodsuz HttpRequestException) ve
        // HttpClient zaman aşımı upstream hatası olarak raporlanır.
        if (exception is HttpRequestException transport)
        {
            // If the request failed with 404, the response is 404 with upstreamStatus 404. If it
            // failed with 503, the response is 502. With no status code, the response is 502 and
            // carries no extensions.
            return Problem(UpstreamRequestFailedCode, UpstreamStatusFor((int?)transport.StatusCode), transport.Message, transport.StatusCode is null ? null : new Dictionary<string, object?>
            {
                ["upstreamStatus"] = (int)transport.StatusCode,
            });
        }

        // An HttpClient timeout surfaces as a TaskCanceledException whose inner exception is a
        // TimeoutException. Other cancellations fall through to the unexpected case.
        if (exception is TaskCanceledException timeout && timeout.InnerException is TimeoutException)
        {
            return Problem(UpstreamRequestFailedCode, 502, exception.Message, null);
        }

        // Beklenmeyen hata; tam istisna logda (Log, aşağı).
        return Problem(UnexpectedCode, 500, exception.GetType().Name + ": " + exception.Message, new Dictionary<string, object?>
        {
            ["exceptionType"] = exception.GetType().Name,
            ["message"] = exception.Message,
        });
    }

    /// <summary>
    /// Kinds not listed map to 500. Only Upstream consults UpstreamStatus, and it keeps a 4xx value
    /// but turns anything else into 502.
    /// </summary>
    public static int StatusFor(ConductorException exception)
        => exception.Kind switch
        {
            ConductorErrorKind.Rejected => StatusCodes.Status400BadRequest,
            ConductorErrorKind.NotFound => StatusCodes.Status404NotFound,
            ConductorErrorKind.Conflict => StatusCodes.Status409Conflict,
            ConductorErrorKind.Instrument => StatusCodes.Status503ServiceUnavailable,
            ConductorErrorKind.Upstream => UpstreamStatusFor(exception.UpstreamStatus),
            _ => StatusCodes.Status500InternalServerError,
        };

    /// <summary>Sağlayıcının 4xx durumunu taşır; diğer durumlarda 502.</summary>
    private static int UpstreamStatusFor(int? upstream)
        => upstream is >= 400 and < 500 ? upstream.Value : StatusCodes.Status502BadGateway;

    private static ProblemDetails FromTyped(ConductorException typed)
    {
        var extensions = new Dictionary<string, object?>();
        // For the Upstream kind both keys are always present, even when null. Other kinds carry
        // them only when set.
        if (typed.Kind == ConductorErrorKind.Upstream)
        {
            extensions["upstreamStatus"] = typed.UpstreamStatus;
            extensions["upstreamCode"] = typed.UpstreamCode;
        }
        else
        {
            // Non-upstream typed hataların upstream uzantısı yalnız set edilmişse
            // taşınır.
            if (typed.UpstreamStatus is { } upstreamStatus)
            {
                extensions["upstreamStatus"] = upstreamStatus;
            }
            if (typed.UpstreamCode is { } upstreamCode)
            {
                extensions["upstreamCode"] = upstreamCode;
            }
        }
        // The exception's own extensions are copied last, so a same-named key overrides
        // upstreamStatus or upstreamCode.
        if (typed.Extensions is not null)
        {
            foreach (var (key, value) in typed.Extensions)
            {
                extensions[key] = value;
            }
        }
        return Problem(typed.Code, StatusFor(typed), typed.Message, extensions);
    }

    private static ProblemDetails Problem(string code, int status, string detail, IDictionary<string, object?>? extensions)
    {
        // Title carries the machine-readable code, not prose, and the log levels below key on it.
        var problem = new ProblemDetails
        {
            Title = code,
            Status = status,
            Detail = detail,
        };
        if (extensions is not null)
        {
            foreach (var (key, value) in extensions)
            {
                problem.Extensions[key] = value;
            }
        }
        return problem;
    }

    private void Log(Exception exception, ProblemDetails problem)
    {
        // Unexpected errors log at error level with the full exception. Other 5xx results, such as
        // upstream 502 or instrument 503, log as warnings with the detail but no stack. Lower
        // statuses, such as rejected, not-found, conflict or a passed-through upstream 4xx, log as
        // information.
        if (problem.Title == UnexpectedCode)
        {
            logger.LogError(exception, "REST istegi beklenmeyen istisnayla dustu ({Code})", problem.Title);
        }
        else if (problem.Status is >= 500)
        {
            logger.LogWarning("REST istegi dis hatayla dustu: {Code} {Status} {Detail}",
                problem.Title, problem.Status,
                // Detaydaki gizli bilgiler loga yazılmadan önce ayıklanır.
                SecretRedaction.Apply(problem.Detail ?? string.Empty));
        }
        else
        {
            logger.LogInformation("REST istegi reddedildi: {Code} {Status}", problem.Title, problem.Status);
        }
    }
}
