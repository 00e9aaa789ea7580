using Microsoft.AspNetCore.Http;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Pending;

/// <summary>Bekleyenler endpointleri — proje zorunludur; bos proje reddedilir.</summary>
public static class PendingEndpoints
{
    /// <summary>Istenen projenin bekleyenlerini okundu isaretleriyle dondurur.</summary>
    public static async Task<IResult> GetPending(string project, PendingService service, PendingReadMarks marks, CancellationToken ct)
    {
        var projectName = RequireProject(project);
        var view = await service.ReadAsync(projectName, ct);
        return Results.Ok(marks.Annotate(view));
    }

    /// <summary>Verilen kalem anahtarlarini proje icin okundu olarak isaretler; bos ya da cok uzun anahtar listeleri reddedilir.</summary>
    public static IResult PostRead(PendingReadRequest? request, PendingReadMarks marks)
    {
        var projectName = RequireProject(request?.Project);
        var keys = (request?.Keys ?? Array.Empty<string>())
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim()).ToArray();
        if (keys.Length == 0)
            throw ConductorException.Rejected(
                "pending.read.keys.required",
                "Okundu yazimi en az bir kalem anahtari ister.");
        if (keys.Length > 500)
            throw ConductorException.Rejected(
                "pending.read.keys.limit",
                $"Okundu yazimi tek istekte en fazla {500} anahtar kabul eder; {keys.Length} geldi.");
        return Results.Ok(marks.MarkRead(projectName, keys));
    }

    private static string RequireProject(string? project) =>
        string.IsNullOrWhiteSpace(project)
            ? throw ConductorException.Rejected(
                "pending.project.required",
                "Bekleyenler okumasi proje-zorunludur.")
            : project.Trim();
}

/// <summary>Okundu yazim istegi: <see cref="Keys"/> projenin okundu sayilacak kalemleridir.</summary>
public sealed record PendingReadRequest(string Project, IReadOnlyList<string> Keys);
