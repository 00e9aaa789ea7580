/*
 * String labels for the stage at which a local call failed: connecting, the response, a broken
 * stream, or a stream that ended incomplete.
 */
namespace PriroTec.Conductor.Dispatch.Local;

public static class LocalAnthropicFailureStage
{
    public const string Connect = "connect";
    public const string Response = "response";
    public const string StreamBroken = "stream-broken";
    public const string StreamIncomplete = "stream-incomplete";
}
