using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Sandbox;

/// <summary>
/// Sizes of a finished job's parts, so a caller can judge a read before pulling it.
/// </summary>
public sealed record SandboxJobSections(long BodyBytes, bool BodyStored, long? ResultBytes, long? AuditBytes, int? McpCalls);

/// <summary>
/// A finished run that omitted part of its result, with the reason and the field
/// name the caller reads instead. Reason: inline.cap / body.not.stored.
/// </summary>
public sealed record SandboxResultOmitted(string Reason, long? Bytes, long? InlineMaxBytes, string Read)
{
    public const string InlineCap = "inline.cap";
    public const string BodyNotStored = "body.not.stored";
}

/// <summary>
/// One window of a run's result text.
/// </summary>
public sealed record SandboxResultWindow(int Offset, int Limit, int Returned, int TotalChars, int? NextOffset, string Text);

/// <summary>
/// One tool call that reported an error inside a run's result.
/// </summary>
public sealed record SandboxFailedCall(int Index, string Server, string Tool, string Code);
