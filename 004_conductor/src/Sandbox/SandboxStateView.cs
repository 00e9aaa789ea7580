/*
 * Either the flag and source, or nulls with a redacted error code and params.
 */
namespace PriroTec.Conductor.Sandbox;

public sealed record SandboxStateView(
    bool? Enabled,
    string Source,
    string ErrorCode = null,
    IReadOnlyDictionary<string, object> ErrorParams = null);
