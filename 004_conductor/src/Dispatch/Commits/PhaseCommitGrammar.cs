using System.Text.RegularExpressions;

namespace PriroTec.Conductor.Dispatch.Commits;

/// <summary>Commit konusundaki faz sahipligi: "REF Faz N:" faz commit'i, "REF Faz N kabul sonrasi merge:" birlestirme.</summary>
public static class PhaseCommitGrammar
{
    private static readonly Regex Integration = new(
        @"^(?<ref>[A-Z][A-Z0-9]*-\d+|T#\d+|\d+) Faz (?<phase>\d+) kabul sonrasi merge:", RegexOptions.CultureInvariant);

    public static (PhaseCommitOwner Owner, PhaseCommitKind Kind)? ContainedIn(string? message)
    {
        if (PhaseCommitOwner.Parse(message) is { } owner) return (owner, PhaseCommitKind.Phase);
        var match = Integration.Match((message ?? string.Empty).TrimStart());
        return match.Success
            ? (new PhaseCommitOwner(match.Groups["ref"].Value, int.Parse(match.Groups["phase"].Value)), PhaseCommitKind.Integration)
            : null;
    }

    /// <summary>Yalniz seridin kendi faz commit'inin sahibi; birlestirme commit'i sahip sayilmaz.</summary>
    public static PhaseCommitOwner? OwnerContainedIn(string? message)
        => ContainedIn(message) is { Kind: PhaseCommitKind.Phase } found ? found.Owner : null;
}
