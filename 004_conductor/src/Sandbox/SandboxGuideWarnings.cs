/*
 * Records the result of writing the guide, plus the warnings raised along the way. Each warning
 * carries a stable code, a parameter map and a localized human-readable text. Each factory in
 * SandboxGuideWarnings pairs one code from SandboxGuideWarningCodes with its message key. It
 * passes the same values both to the text and to Params, so the machine and human views agree.
 * SandboxGuideWrite flattens its warnings to strings and renders them into a one-line report.
 */
using System.Text.Json.Serialization;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Sandbox;

/// <summary>案内の書き出し結果と、その警告</summary>
public sealed record SandboxGuideWrite(bool Written, string? RelativePath, string? Version,
    IReadOnlyList<SandboxGuideWarning> Notes)
{
    /// <summary>
    /// Recomputed on every read, keeping the order of Notes.
    /// </summary>
    public IReadOnlyList<string> Warnings
    {
        get
        {
            return [.. Notes.Select(n => n.Text)];
        }
    }

    /// <summary>
    /// Null when nothing was written. A missing Version is shown with the "none" text instead.
    /// </summary>
    public string? WrittenText => Written
        ? ConductorMessages.Text("sandbox.guide.written",
            ("path", RelativePath),
            ("version", Version ?? ConductorMessages.Text("sandbox.guide.written#part.version.none")))
        : null;

    /// <summary>
    /// The leading space lets the report be appended after another sentence. Each warning is
    /// wrapped in the report.warning fragment. The result is empty when nothing was written and
    /// there are no warnings.
    /// </summary>
    public string ReportText() =>
        (WrittenText != null ? " " + WrittenText : "")
        + string.Concat(Warnings.Select(w =>
            ConductorMessages.Text("sandbox.guide.report.warning", ("warning", w))));
}

/// <summary>
/// 生成の警告。安定コードの Code と引数の Params、人間向けの Text を持つ
/// </summary>
public sealed record SandboxGuideWarning(string Code, IReadOnlyDictionary<string, object?> Params, string Text)
{
    /// <summary>
    /// The tuple pairs become the Params map, and the text is stored exactly as given.
    /// </summary>
    public static SandboxGuideWarning Of(string code, string text, params (string K, object? V)[] parameters)
        => new(code, Errors.ErrorParams.Of(parameters), text);

    /// <summary>
    /// Reuses the coded error's Code and Params but substitutes this text.
    /// </summary>
    public static SandboxGuideWarning Of(Errors.CodedError coded, string text)
        => new(coded.Code, coded.Params, text);
}

/// <summary>警告の安定コード</summary>
public static class SandboxGuideWarningCodes
{
    public const string ReferenceInvalid = "sandbox.guide.reference.invalid";
    public const string ReferenceNone = "sandbox.guide.reference.none";
    public const string Link = "sandbox.guide.link";
    public const string WriteFailed = "sandbox.guide.write.failed";
    public const string IgnoreUnmeasured = "sandbox.guide.ignore.unmeasured";
    public const string IgnoreNotEffective = "sandbox.guide.ignore.not.effective";

    /// <summary>
    /// All six codes, in declaration order, for callers that need to enumerate every code.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        ReferenceInvalid, ReferenceNone, Link, WriteFailed,
        IgnoreUnmeasured, IgnoreNotEffective,
    ];
}

public static class SandboxGuideWarnings
{
    public static SandboxGuideWarning ReferenceInvalid(string path)
        => SandboxGuideWarning.Of(SandboxGuideWarningCodes.ReferenceInvalid,
            ConductorMessages.Text("sandbox.guide.reference.invalid", ("path", path)), ("path", path));

    /// <summary>
    /// pinnedRef may be null and is passed through unchanged to both the text and the Params.
    /// </summary>
    public static SandboxGuideWarning ReferenceNone(string? pinnedRef)
        => SandboxGuideWarning.Of(SandboxGuideWarningCodes.ReferenceNone,
            ConductorMessages.Text("sandbox.guide.reference.none",
                ("referenceDir", "reference"), ("pinnedRef", pinnedRef)),
            ("referenceDir", "reference"), ("pinnedRef", pinnedRef));

    public static SandboxGuideWarning Link(string link)
        => SandboxGuideWarning.Of(SandboxGuideWarningCodes.Link,
            ConductorMessages.Text("sandbox.guide.warning#link", ("link", link)), ("link", link));

    public static SandboxGuideWarning WriteFailed(string guideDir, string error)
        => SandboxGuideWarning.Of(SandboxGuideWarningCodes.WriteFailed,
            ConductorMessages.Text("sandbox.guide.warning#write.failed",
                ("guideDir", guideDir), ("error", error)),
            ("guideDir", guideDir), ("error", error));

    /// <summary>
    /// The jobs folder is written as a literal. It matches the folder used by SandboxGuideText.
    /// </summary>
    public static SandboxGuideWarning IgnoreUnmeasured(string failure) =>
        SandboxGuideWarning.Of(SandboxGuideWarningCodes.IgnoreUnmeasured,
            ConductorMessages.Text("sandbox.guide.warning#ignore.unmeasured",
                ("jobsDir", ".agent-runtime-jobs"), ("failure", failure)),
            ("jobsDir", ".agent-runtime-jobs"), ("failure", failure));

    /// <summary>
    /// The readme path is a literal equal to SandboxGuideText.RelativeReadme. Changing one without
    /// the other makes this warning point to the wrong file.
    /// </summary>
    public static SandboxGuideWarning IgnoreNotEffective(string pattern, string excludePath) =>
        SandboxGuideWarning.Of(SandboxGuideWarningCodes.IgnoreNotEffective,
            ConductorMessages.Text("sandbox.guide.warning#ignore.not.effective",
                ("pattern", pattern), ("excludePath", excludePath),
                ("readme", ".agent-runtime-jobs/_guide/README.md")),
            ("pattern", pattern), ("excludePath", excludePath),
            ("readme", ".agent-runtime-jobs/_guide/README.md"));
}
