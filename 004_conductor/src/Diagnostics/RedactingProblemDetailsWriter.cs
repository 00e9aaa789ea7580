/*
 * Writes every ProblemDetails response as problem+json after masking secrets in its title, detail
 * and string extensions with SecretRedaction. It serializes with the application's registered HTTP
 * JSON options, or with web defaults when none are registered.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Diagnostics;

/// <summary>ProblemDetails yanitlari yazilmadan once gizli degerler maskelenir.</summary>
public sealed class RedactingProblemDetailsWriter : IProblemDetailsWriter
{
    private const string ContentType = "application/problem+json";

    public bool CanWrite(ProblemDetailsContext context) => true;

    public ValueTask WriteAsync(ProblemDetailsContext context)
    {
        Redact(context.ProblemDetails);
        var options = context.HttpContext.RequestServices.GetService<IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions>>()
            ?.Value.SerializerOptions ?? new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web);
        return new ValueTask(context.HttpContext.Response.WriteAsJsonAsync(
            context.ProblemDetails, context.ProblemDetails.GetType(), options, ContentType, default));
    }

    public static void Redact(Microsoft.AspNetCore.Mvc.ProblemDetails problem)
    {
        if (problem.Detail is not null) problem.Detail = SecretRedaction.Apply(problem.Detail);
        if (problem.Title is not null) problem.Title = SecretRedaction.Apply(problem.Title);
        // Keys are copied first so the loop does not enumerate the dictionary it is writing to.
        // Strings are masked, string sequences become a masked array with null elements kept, and
        // other values such as numbers or nested objects pass unchanged.
        foreach (var key in problem.Extensions.Keys.ToList())
        {
            problem.Extensions[key] = problem.Extensions[key] switch
            {
                string text => SecretRedaction.Apply(text),
                IEnumerable<string> strings => strings.Select(value => value is null ? value : SecretRedaction.Apply(value)).ToArray(),
                var other => other,
            };
        }
    }
}
