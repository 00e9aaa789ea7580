using PriroTec.AgentCli;
using System.Text.Json;

namespace PriroTec.Conductor.Dispatch.Turns;

// The Claude agent-cli surface. It turns a stamped TurnLaunchSpec into the real
// `claude session …` argv and parses its output; only the verb mapping varies per runner.
public sealed class ClaudeTurnSessionDriver : ITurnSessionDriver
{
    public const int SessionRecentWindow = 256;

    public string Runner => "claude";

    public LaunchCommand Launch(LaneLaunch setup, TurnLaunchSpec spec) =>
        ClaudeSessionCommand.BuildLaunch(
            setup.Target,
            setup.BridgeCommand,
            setup.ClaudePath,
            spec.SessionName,
            spec.Body,
            spec.WorktreePath,
            spec.SettingsPath,
            spec.PermissionMode,
            spec.AllowedTools,
            spec.DisallowedTools,
            model: spec.Model,
            effort: spec.Effort);

    public LaunchCommand Roster(LaneLaunch setup, bool includeCompleted) =>
        ClaudeSessionCommand.BuildRoster(setup.Target, setup.BridgeCommand, setup.ClaudePath, includeCompleted);

    public IReadOnlyList<TurnEntry> ParseRoster(string stdout) => TurnRoster.Parse(stdout);

    public LaunchCommand Harvest(LaneLaunch setup, string turnId) =>
        ClaudeSessionCommand.BuildLogs(setup.Target, setup.BridgeCommand, setup.ClaudePath, turnId);

    public LaunchCommand Stop(LaneLaunch setup, string turnId) =>
        ClaudeSessionCommand.BuildStop(setup.Target, setup.BridgeCommand, setup.ClaudePath, turnId);

    public LaunchCommand Resume(LaneLaunch setup, string sessionId, string workingDir, string message) =>
        ClaudeSessionCommand.BuildResume(
            setup.Target, setup.BridgeCommand, setup.ClaudePath, sessionId, workingDir, message);

    public LaunchCommand AuthStatus(LaneLaunch setup) =>
        ClaudeSessionCommand.BuildAuthStatus(setup.Target, setup.BridgeCommand, setup.ClaudePath);

    public string TranscriptPath(string cwd, string sessionId) =>
        TurnTranscript.RelativePathFor(cwd, sessionId);

    public string? SubagentsPath(string cwd, string sessionId) =>
        TurnTranscript.SubagentsRelativeFor(cwd, sessionId);

    public static readonly IReadOnlySet<string> Classes =
        TurnDriverEvent.All.ToHashSet(StringComparer.Ordinal);

    public IReadOnlySet<string> Produces => Classes;

    public ITurnTranscriptRecords TranscriptRecords(string? owner = null) => Records(owner);

    public IReadOnlyList<TurnModelUsage> SubagentUsage(IEnumerable<string> transcripts, string? owner = null) =>
        TurnTranscriptUsage.Parse(transcripts, owner);

    public ITurnSessionUsageRecords SessionUsageRecords(string? owner = null) => new ClaudeSessionUsageRecords(owner);

    /// <summary>
    /// Claude's session-usage reader: the transcript's usage, working folder and activity bounds,
    /// without its event lines.
    /// </summary>
    private sealed class ClaudeSessionUsageRecords : ITurnSessionUsageRecords
    {
        private readonly TurnTranscriptUsage.Reader usage;

        public ClaudeSessionUsageRecords(string? owner)
        {
            usage = new TurnTranscriptUsage.Reader(SessionRecentWindow, true, owner);
        }

        public string? Cwd { get; private set; }
        public DateTimeOffset? FirstActivityAt { get; private set; }
        public DateTimeOffset? LastActivityAt { get; private set; }

        public IReadOnlyList<TurnDayModelUsage> Usage => usage.DaySnapshot();
        public IReadOnlyDictionary<string, int> Undated => usage.Undated;
        public IReadOnlyList<string> RecentIds => usage.RecentIds;

        public void Restore(
            IReadOnlyList<TurnDayModelUsage> totals, IReadOnlyDictionary<string, int> undated,
            IEnumerable<string> recentIds, string? cwd, DateTimeOffset? first, DateTimeOffset? last)
        {
            usage.Restore(totals, undated, recentIds);
            Cwd = cwd;
            FirstActivityAt = first;
            LastActivityAt = last;
        }

        public void Unparsed() { }

        public void Read(JsonElement root, int line, long offset)
        {
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            usage.Read(root, lane: 1, line);

            // An empty cwd is not recorded, so a later line still gets a chance to set it.
            if (Cwd is null)
            {
                var raw = TurnTranscriptUsage.Str(root, "cwd");
                Cwd = raw is { Length: > 0 } ? raw : null;
            }

            var stamp = TurnTranscriptUsage.TimestampOf(root);
            if (stamp.Dated is { } at)
            {
                if (FirstActivityAt is null || at < FirstActivityAt)
                {
                    FirstActivityAt = at;
                }

                if (LastActivityAt is null || at > LastActivityAt)
                {
                    LastActivityAt = at;
                }
            }
        }

        public TurnTranscriptSnapshot Snapshot(long bytes) =>
            new(new TurnTranscriptEvents.Reader().Snapshot(), usage.Snapshot(), null, bytes, UsageOnly);

        private static readonly IReadOnlySet<string> UsageOnly = new HashSet<string>(StringComparer.Ordinal)
        {
            "usage",
        };
    }

    internal static ITurnTranscriptRecords Records() => new ClaudeTranscriptRecords(owner: null);

    internal static ITurnTranscriptRecords Records(string? owner) => new ClaudeTranscriptRecords(owner);

    public TurnLaneWriters Writers => ClaudeTurnLaneWriters.Instance;

    /// <summary>
    /// Claude's per-envelope reader: the lifecycle/transport events from the event reader, plus the
    /// model usage and the skill listing the driver also derives from the same lines.
    /// One line read, every derived value from it.
    /// </summary>
    private sealed class ClaudeTranscriptRecords : ITurnTranscriptRecords
    {
        private readonly TurnTranscriptEvents.Reader events;
        private readonly TurnTranscriptUsage.Reader usage;
        private IReadOnlyList<string>? skills;

        public ClaudeTranscriptRecords(string? owner)
        {
            events = new TurnTranscriptEvents.Reader();
            usage = new TurnTranscriptUsage.Reader(owner);
        }

        public void Unparsed() => events.Unparsed();

        public void Read(JsonElement root, int line, long offset)
        {
            events.Read(root, line, offset);

            // Usage and the skill listing are envelope-level facts; a non-object line carries neither.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            usage.Read(root, lane: 1, line);

            skills ??= SkillListing(root);
        }

        public TurnTranscriptSnapshot Snapshot(long bytes) =>
            new(events.Snapshot(), usage.Snapshot(), skills, bytes, Classes);

        /// <summary>
        /// The session's skill listing, when this envelope carries one: an attachment line whose
        /// content holds the skills presented this session. A later line adding skills repeats
        /// every name, so the first listing is the session's.
        /// </summary>
        private static IReadOnlyList<string>? SkillListing(JsonElement root)
        {
            if (!root.TryGetProperty("attachment", out var attachment)
                || attachment.ValueKind != JsonValueKind.Object
                || !attachment.TryGetProperty("type", out var kind)
                || kind.ValueKind != JsonValueKind.String
                || kind.GetString() != "skill_listing"
                || !attachment.TryGetProperty("content", out var content)
                || content.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return TurnSessionSurface.ParseSkillListing(content.GetString());
        }
    }
}
