/*
 * String constants for model usage: the source, which is the main session or a subagent, and the
 * status, which is measured, partial or unmeasured.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnUsageSource
{
    public const string Main = "main";
    public const string Subagent = "subagent";
}

public static class TurnUsageStatus
{
    public const string Measured = "measured";
    public const string Partial = "partial";
    public const string Unmeasured = "unmeasured";
}
