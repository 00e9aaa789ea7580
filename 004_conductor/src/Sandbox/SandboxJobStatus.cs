/*
 * Lifecycle stage of a sandbox job, written to JSON as the lower-case string on each member.
 */
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Sandbox;

[JsonConverter(typeof(JsonStringEnumConverter<SandboxJobStatus>))]
public enum SandboxJobStatus
{
    [JsonStringEnumMemberName("queued")]
    Queued,

    [JsonStringEnumMemberName("running")]
    Running,

    [JsonStringEnumMemberName("done")]
    Done
}
