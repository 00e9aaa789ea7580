/*
 * Defines TurnTranscriptStatus: a transcript was read, was missing, was empty, or went unmeasured.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnTranscriptStatus
{
    public const string Read = "read";
    public const string Missing = "missing";
    public const string Empty = "empty";
    public const string Unmeasured = "unmeasured";
}
