/*
 * Describes why a scope edit could not be applied, as a record holding a code, an ordinal-keyed
 * parameter dictionary and a sentence. ScopeApplyBlockers builds the known cases, and Wrapping
 * turns an existing ScopeText into a blocker by lifting its code and parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Reason why a scope edit could not be applied.
/// </summary>
/// <param name="Code">blocker code</param>
/// <param name="Params">structured parameters</param>
/// <param name="Detail">human-readable reason</param>
public sealed record ScopeApplyBlocker(
    string Code, IReadOnlyDictionary<string, object?> Params, string Detail)
{
    /// <summary>
    /// ToDictionary throws on a repeated key, so each parameter name may appear only once; keys
    /// that differ only in case count as distinct.
    /// </summary>
    public static ScopeApplyBlocker Of(string code, string detail, params (string Key, object? Value)[] parameters) =>
        new(code, parameters.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal), detail);
}

public static class ScopeApplyBlockers
{
    /// <summary>
    /// The "(adim ...)" clause is added only when Step is non-null, but step is always recorded as
    /// a parameter, possibly null.
    /// </summary>
    public static ScopeApplyBlocker EditNotFound(ScopeEditRequest request) =>
        ScopeApplyBlocker.Of(
            "scope.apply.edit.not.found",
            $"son olcumde {request.Project}/{request.Kind} '{request.Subject}' icin {request.Action}{(request.Step is null ? "" : $" (adim {request.Step})")} duzenlemesi yok; " +
            "sistem durumunu yenileyin.",
            ("project", request.Project), ("kind", request.Kind),
            ("subject", request.Subject), ("action", request.Action), ("step", request.Step));

    public static ScopeApplyBlocker ManifestUnreadable(string error) =>
        ScopeApplyBlocker.Of("scope.apply.manifest.unreadable",
            "klon manifesti okunamadi: " + error, ("error", error));

    public static ScopeApplyBlocker CloneMissing(string project) =>
        ScopeApplyBlocker.Of($"scope.apply.clone.missing",
            $"{project}: projenin bu makinede kayitli klonu yok.", ("project", project));

    public static ScopeApplyBlocker StepUnmeasured(ScopeText reason) =>
        Wrapping("scope.apply.step.unmeasured", "reason", reason, "absence", "error", "record", "steps");

    /// <summary>
    /// Union names the note already carries are skipped, which avoids duplicate keys and keeps the
    /// note's value. For example, StepUnmeasured with a note holding only "error" yields reason,
    /// reasonCode, absence, record and steps as null, with error taken from the note.
    /// </summary>
    internal static ScopeApplyBlocker Wrapping(string code, string name, ScopeText note, params string[] union) =>
        ScopeApplyBlocker.Of(
            code,
            note.Text,
            [(name, note.Text), (name + "Code", note.Code), .. union.Where(u => !note.Params.ContainsKey(u)).Select(u => (u, (object?)null)), .. note.Params.Select(p => (p.Key, (object?)p.Value))]);
}
