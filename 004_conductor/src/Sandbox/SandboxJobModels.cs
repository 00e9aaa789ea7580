/*
 * Enums and error codes for sandbox jobs. Both enums serialize through the generic string-enum
 * converter with a name set on each member, so JSON carries those names, for example work-folder,
 * instead of the member names or numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Sandbox;

[JsonConverter(typeof(JsonStringEnumConverter<SandboxCallerKind>))]
public enum SandboxCallerKind
{
    [JsonStringEnumMemberName("lane")]
    Lane,

    [JsonStringEnumMemberName("work-folder")]
    WorkFolder
}

/// <summary>
/// The member names and their JSON names differ here. Renaming a member leaves the wire format
/// unchanged, while editing an attribute changes it.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SandboxJobClass>))]
public enum SandboxJobClass
{
    [JsonStringEnumMemberName("konu")]
    Subject,

    [JsonStringEnumMemberName("enstruman")]
    Instrument,

    [JsonStringEnumMemberName("kosul")]
    Condition
}

/// <summary>
/// The codes fall into groups: input checks, key and turn checks, the gateway, job lookup, parts,
/// runner and script failures, timeout, revocation by the conductor or from outside, host stop, and
/// interruption.
/// </summary>
public static class SandboxJobCodes
{
    public const string InputPathInvalid = "sandbox.job.input.path.invalid";
    public const string InputMissing = "sandbox.job.input.missing";
    public const string InputTooLarge = "sandbox.job.input.too.large";
    public const string InputUnreadable = "sandbox.job.input.unreadable";
    public const string KeyRevoked = "sandbox.job.key.revoked";
    public const string NoOpenTurn = "sandbox.job.turn.not.open";
    public const string KeyNotRecorded = "sandbox.job.key.unrecorded";
    public const string KeyLifetimeShort = "sandbox.job.key.lifetime.short";
    public const string KeyLifetimeUnmeasured = "sandbox.job.key.lifetime.unmeasured";
    public const string GatewayUnset = "sandbox.job.gateway.unset";
    public const string NotFound = "sandbox.job.not.found";
    public const string JobRequired = "sandbox.job.id.required";
    public const string PartInvalid = "sandbox.job.part.invalid";
    public const string PartUnavailable = "sandbox.job.part.unavailable";
    public const string RunnerFailed = "sandbox.job.runner.failed";
    public const string RunnerUnavailable = "sandbox.job.runner.unavailable";
    public const string ScriptFailed = "sandbox.job.script.failed";
    public const string Timeout = "sandbox.job.timeout";
    public const string KeyRevokedByConductor = "sandbox.job.key.revoked.conductor";
    public const string KeyRevokedExternally = "sandbox.job.key.revoked.external";
    public const string HostStopped = "sandbox.job.host.stopped";
    public const string Interrupted = "sandbox.job.interrupted";
}
