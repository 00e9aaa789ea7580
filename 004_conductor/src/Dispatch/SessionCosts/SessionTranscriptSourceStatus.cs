/*
 * Status strings for a transcript source. Every value except Pending matches a listing factory.
 */
namespace PriroTec.Conductor.Dispatch.SessionCosts;

public static class SessionTranscriptSourceStatus
{
    public const string Pending = "pending";
    public const string Scanned = "scanned";
    public const string NoRoot = "no-root";
    public const string Unmeasured = "unmeasured";
    public const string Off = "off";
}
