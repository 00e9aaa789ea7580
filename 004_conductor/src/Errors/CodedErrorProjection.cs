using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Clients;

namespace PriroTec.Conductor.Errors;

/// <summary>
/// Closed machine-coded error facts and text payloads shared across adapter surfaces.
/// These records are not exceptions; the code is taken from the projected problem title.
/// </summary>
public sealed record CodedError(string Code, IReadOnlyDictionary<string, object> Params)
{
    public static CodedError Of(string code, params (string Name, object? Value)[] parameters)
        => new(code, ErrorParams.Of(parameters));

    /// <summary>Project an already-framed exception through <see cref="ConductorExceptionHandler"/>.</summary>
    public static CodedError From(Exception ex)
    {
        ProblemDetails problem = ConductorExceptionHandler.ToProblem(ex);
        Dictionary<string, object?> parameters = new(StringComparer.Ordinal);
        foreach ((string name, object? value) in problem.Extensions)
            if (ErrorParams.IsContractValue(value))
                parameters[name] = value;
        return new CodedError(problem.Title!, parameters);
    }

    public static CodedError From(ConductorError error) => From(error.ToException());

    /// <summary>Recover a coded fact only from Conductor's typed exception family.</summary>
    public static CodedError? FromTyped(Exception ex)
        => ex is ConductorException typed ? From(typed) : null;

    /// <summary>
    /// Remove raw leaseholder identity from the transport/log edge. Diagnostic crate name,
    /// pid, path and proof facts are retained; the code and stable holder kind are not secret.
    /// </summary>
    public CodedError Redacted() => this with { Params = ErrorParams.Redacted(Params) };

    /// <summary>
    /// Capture a non-throwing terminal wait outcome into one machine-coded error without
    /// converting application exceptions into transport timeout: only cancellation after a
    /// timeout is an Operation timeout, every other terminal failure uses the existing
    /// typed/source-framing recovery.
    /// </summary>
    public static CodedError FromFailure(Exception ex, bool timedOut)
        => timedOut && ex is OperationCanceledException
            ? new(GatewayResponseClassifier.CodeOf(GatewayResponseClass.Timeout), ErrorParams.Of())
            : From(ex);
}

/// <summary>A coded error plus non-secret caller display text.</summary>
public sealed record CodedText(string Code, IReadOnlyDictionary<string, object> Params, string Text)
{
    public static CodedText Of(string code, string text, params (string Name, object? Value)[] parameters)
        => new(code, ErrorParams.Of(parameters), text);

    public CodedError Coded => new(Code, Params);

    public CodedPart Part(string slot, string? subject = null)
        => new(slot, subject, Code, Params, Text);
}

/// <summary>One ordered, slot-labelled coded/text carrier.</summary>
public sealed record CodedPart(string Slot, string? Subject, string Code, IReadOnlyDictionary<string, object> Params, string Text)
{
    public static CodedPart Of(string slot, string? subject, CodedError coded, string text) => new(slot, subject, coded.Code, coded.Params, text);

    /// <summary>Redact both the parameters and the display text.</summary>
    public CodedPart Redacted()
        => this with { Params = ErrorParams.Redacted(Params), Text = SecretRedaction.Apply(Text) };
}
