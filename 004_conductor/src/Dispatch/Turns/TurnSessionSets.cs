/*
 * Builds a read-only snapshot of turn sessions and, for each coordinator, how many distinct
 * sessions it drives and which distinct project paths they use.
 */
namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>Immutable snapshot of the turn-bearing sessions surface.</summary>
public sealed record TurnSessionSets(
    IReadOnlySet<string> TurnSessions,
    IReadOnlyDictionary<string, int> CoordinatorTurns,
    IReadOnlyDictionary<string, IReadOnlySet<string>> CoordinatorProjects)
{
    public static TurnSessionSets From(
        IEnumerable<string> turnSessions,
        IEnumerable<(string SessionName, string Coordinator, string ProjectPath)> drives)
    {
        // Blank session names are dropped, and repeated names collapse into one entry under
        // ordinal comparison.
        var turnSet = turnSessions.Where(static s => !string.IsNullOrWhiteSpace(s)).ToHashSet(StringComparer.Ordinal);
        var coordinatorTurns = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var coordinatorProjects = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var (sessionName, coordinator, projectPath) in drives)
        {
            // A drive with a blank coordinator adds nothing to either map.
            if (string.IsNullOrWhiteSpace(coordinator))
                continue;
            if (!coordinatorTurns.TryGetValue(coordinator, out var turns))
                coordinatorTurns[coordinator] = turns = new(StringComparer.Ordinal);
            // Counting set members gives distinct sessions, so drives (a,C,p), (a,C,q) and (b,C,p)
            // give C a count of 2 and projects {p,q}.
            turns.Add(sessionName);
            // This runs even when the path is blank, so both maps always have the same coordinator
            // keys.
            if (!coordinatorProjects.TryGetValue(coordinator, out var projects))
                coordinatorProjects[coordinator] = projects = new(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(projectPath))
                projects.Add(projectPath);
        }

        return new TurnSessionSets(
            turnSet,
            coordinatorTurns.ToDictionary(static p => p.Key, static p => p.Value.Count, StringComparer.Ordinal),
            coordinatorProjects.ToDictionary(static p => p.Key, static p => (IReadOnlySet<string>)p.Value, StringComparer.Ordinal));
    }
}
