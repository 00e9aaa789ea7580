/*
 * Marks whether a revive message was given or the default was used.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

public static class ReviveMessageSource
{
    public const string Given = "given";
    public const string Default = "default";
}
