using PriroTec.Conductor.Dispatch.Commits;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// The task and phase a commit must name to belong to this acceptance.
/// </summary>
public sealed record BuildChangeOwner(string? TaskRef, int TaskNumber, int PhaseNumber)
{
    /// <summary>
    /// The prefixes a subject line may carry for this task and phase: its own
    /// reference, and both ways of writing the number.
    /// </summary>
    public IReadOnlyList<string> SubjectPrefixes =>
        new[] { TaskRef, $"T#{TaskNumber}", TaskNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => $"{r!.Trim()} Faz {PhaseNumber}:")
            .Distinct(StringComparer.Ordinal)
            .ToList();

    public bool Owns(LaneCommit commit) =>
        commit.Owner?.Is(TaskRef ?? string.Empty, TaskNumber, PhaseNumber) == true;

    public override string ToString() => $"{TaskRef ?? $"T#{TaskNumber}"} Faz {PhaseNumber}";
}
