using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Readiness;

/// <summary>Error code and extension keys of the not-ready refusal.</summary>
public static class ReadinessErrors
{
    public const string NotReadyCode = "turn.dispatch.not.ready";
    public const string ItemsExtension = "items";

    /// <summary>Extension key of the discoverable acceptance areas: one <c>{area, label, about}</c> entry per candidate of the first failing check that carries candidates.</summary>
    public const string CandidatesExtension = "candidates";

    /// <summary>Extension key of the exact-call correction: the call of the same check that supplied the candidates.</summary>
    public const string CallExtension = "call";

    /// <summary>The not-ready refusal: the items extension lists every failing check by Key/Scope/Subject/Result/Code/Measured/Resolution; the candidates and call extensions come from the first failing check that carries candidates.</summary>
    public static ConductorException NotReady(string project, string lane, IReadOnlyList<ReadinessCheck> failing)
    {
        var extensions = new Dictionary<string, object?>
        {
            [ItemsExtension] = failing.Select(c => new { key = c.Key, scope = c.Scope, subject = c.Subject, result = c.Result, code = c.Code, measured = c.Measured, resolution = c.Resolution }).ToArray(),
        };
        var withCandidates = failing.FirstOrDefault(c => c.Candidates is not null);
        if (withCandidates is not null)
        {
            extensions[CandidatesExtension] = withCandidates.Candidates!.Select(c => new { area = c.Area, label = c.Label, about = c.About }).ToArray();
            extensions[CallExtension] = withCandidates.Call;
        }
        return new ConductorException(NotReadyCode,
            ConductorErrorKind.Request,
            ConductorMessages.Text(NotReadyCode, ("project", project), ("lane", lane), ("count", failing.Count),
                (ItemsExtension, string.Join(" | ", failing.Select(c => c.Describe())))),
            null)
        {
            Extensions = extensions,
        };
    }
}
