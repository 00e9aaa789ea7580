/*
 * Contract for one session runner. From a lane's launch setup it builds the commands to launch,
 * list the roster, harvest, stop, resume and check auth. It parses roster output into turn entries
 * and gives transcript and subagent paths for a working directory and session. It also supplies
 * readers for transcript, subagent and session usage, together with the lane writers.
 */
using PriroTec.AgentCli;

namespace PriroTec.Conductor.Dispatch.Turns;

public interface ITurnSessionDriver
{
    string Runner { get; }

    LaunchCommand Launch(LaneLaunch setup, TurnLaunchSpec spec);

    LaunchCommand Roster(LaneLaunch setup, bool includeCompleted);

    IReadOnlyList<TurnEntry> ParseRoster(string stdout);

    LaunchCommand Harvest(LaneLaunch setup, string turnId);

    LaunchCommand Stop(LaneLaunch setup, string turnId);

    LaunchCommand Resume(LaneLaunch setup, string sessionId, string workingDir, string message);

    LaunchCommand AuthStatus(LaneLaunch setup);

    string TranscriptPath(string cwd, string sessionId);

    string SubagentsPath(string cwd, string sessionId);

    IReadOnlySet<string> Produces { get; }

    ITurnTranscriptRecords TranscriptRecords(string? owner = null);

    IReadOnlyList<TurnModelUsage> SubagentUsage(IEnumerable<string> transcripts, string? owner = null);

    ITurnSessionUsageRecords SessionUsageRecords(string? owner = null);

    TurnLaneWriters Writers { get; }
}
