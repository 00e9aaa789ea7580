using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Readiness;

/// <summary>One readiness measurement. <para><paramref name="Key"/> is the stable identifier other tools match on. <paramref name="Scope"/> is what measured it. <paramref name="Subject"/> names the measured frame, fork, worktree, or profile — null for turn-scoped items. <paramref name="Result"/> is one of ok|broken|warning|unmeasured, with <paramref name="Code"/> carrying its code (null for ok). <paramref name="Measured"/> is the measured state and <paramref name="Resolution"/> the human-readable remedy.</para></summary>
public sealed record ReadinessCheck(string Key, string Scope, string? Subject, string Result, string? Code, string Measured, string Resolution)
{
    /// <summary>Whether this result refuses start and dispatch (a broken gate). Ok, warning, and unmeasured never block.</summary>
    public bool Blocks => Result == "broken";

    /// <summary>The frame's discoverable acceptance areas. Null when the frame declares no acceptance areas.</summary>
    public IReadOnlyList<PhaseAreaCandidate>? Candidates { get; init; }

    /// <summary>The exact JSON request body a caller must send to fix this readiness item. Null when the correction has no single request body.</summary>
    public string? Call { get; init; }

    /// <summary>The numbers (and only the numbers) behind this check's count/window sentence, so a surface localizes the sentence with the observed values.</summary>
    public IReadOnlyDictionary<string, object?>? Params { get; init; }

    /// <summary>The check's plural facts as separately keyed structured data — one <see cref="CodedPart"/> per fact. Null when there are none.</summary>
    public IReadOnlyList<CodedPart>? Parts { get; init; }

    /// <summary>Return this check with <see cref="Parts"/> set — null unless the list is non-empty.</summary>
    public ReadinessCheck WithParts(IEnumerable<CodedPart> parts)
    {
        var list = parts.ToList();
        return this with { Parts = list.Count > 0 ? list : null };
    }

    /// <summary>Return this check with its code and params replaced from the coded error <paramref name="ex"/> carries; a non-coded exception leaves the check untouched.</summary>
    public ReadinessCheck WithError(Exception ex)
    {
        var coded = CodedError.FromTyped(ex);
        return coded is null ? this : With(coded);
    }

    /// <summary>Return this check with its code and params replaced from the <see cref="ConductorError"/> <paramref name="error"/>.</summary>
    public ReadinessCheck WithError(ConductorError error) => With(CodedError.From(error));

    /// <summary>Replace this check's code and params from a <see cref="CodedError"/>.</summary>
    public ReadinessCheck With(CodedError coded) =>
        this with
        {
            Code = coded.Code,
            Params = coded.Params,
        };

    /// <summary>Return this check with its numeric measurement facts attached.</summary>
    public ReadinessCheck WithParams(params (string Key, object? Value)[] parameters) =>
        this with { Params = ErrorParams.Of(parameters) };

    /// <summary>The human-readable rendering of one check: <c>key (subject): [code] measured</c> followed by the resolution note.</summary>
    public string Describe()
    {
        var measured = $"{Key}{(Subject is null ? "" : $" ({Subject})")}: {(Code is null ? "" : $"[{Code}] ")}{Measured} ";
        return measured + ConductorMessages.Text("turn.note.readiness.item#part.resolution", ("resolution", Resolution));
    }

    /// <summary>The registry code of this check's <see cref="Resolution"/> sentence. Null when the resolution was caller-supplied.</summary>
    public string? ResolutionCode { get; init; }

    /// <summary>The typed params behind <see cref="ResolutionCode"/>.</summary>
    public IReadOnlyDictionary<string, object?>? ResolutionParams { get; init; }

    /// <summary>The code naming this failure's app state (the failed control's disabled state and the error a click shows).</summary>
    public string? AppState { get; init; }

    public static ReadinessCheck Ok(string key, string scope, string? subject, string measured, CodedText resolution) =>
        Of(key, scope, subject, "ok", null, measured, resolution);

    public static ReadinessCheck Broken(string key, string scope, string? subject, string failureCode, string measured, CodedText fix) =>
        Of(key, scope, subject, "broken", failureCode, measured, fix);

    public static ReadinessCheck Warning(string key, string scope, string? subject, string failureCode, string measured, CodedText fix) =>
        Of(key, scope, subject, "warning", failureCode, measured, fix);

    public static ReadinessCheck Unmeasured(string key, string scope, string? subject, string failureCode, string measured, CodedText fix) =>
        Of(key, scope, subject, "unmeasured", failureCode, measured, fix);

    private static ReadinessCheck Of(string key, string scope, string? subject, string result, string? code, string measured, CodedText resolution) =>
        new(key, scope, subject, result, code, measured, resolution.Text)
        {
            ResolutionCode = resolution.Code,
            ResolutionParams = resolution.Params,
        };
};
