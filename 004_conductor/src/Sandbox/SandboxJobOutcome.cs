/*
 * Final result of a sandbox job, written to JSON as the snake_case string on each member instead
 * of a number.
 */
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Sandbox;

[JsonConverter(typeof(JsonStringEnumConverter<SandboxJobOutcome>))]
public enum SandboxJobOutcome
{
    [JsonStringEnumMemberName("succeeded")]
    Succeeded,

    [JsonStringEnumMemberName("error")]
    Error,

    [JsonStringEnumMemberName("crashed_or_killed")]
    CrashedOrKilled,

    [JsonStringEnumMemberName("final_failed")]
    FinalFailed
}
