using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Binds a Turn id to a launch. Candidates are checked in order: (1) every id that existed before the
/// launch is excluded, (2) the id is referenced in the launch output, (3) it is the only name match. Pure.
/// </summary>
public static class TurnLaunchBinding
{
    public static Result Resolve(IReadOnlyList<TurnView> roster, string sessionName,
        IReadOnlySet<string> preLaunchIds, string launchOutput)
    {
        var collide = roster.Where(v => string.Equals(v.Name, sessionName, StringComparison.Ordinal)
                                        && !preLaunchIds.Contains(v.Id)).ToList();
        if (collide.Count == 0) return new Result(null!, null, null);

        var output = Ansi.Replace(launchOutput ?? "", "");
        var named = collide.Where(v => NamesId(output, v.Id)).ToList();
        if (named.Count == 1) return new Result(named[0], ConductorMessages.Text("turn.launch.binding#via.output", ("id", named[0].Id)), null);
        if (named.Count == 0 && collide.Count == 1) return new Result(collide[0], ConductorMessages.Text("turn.launch.binding#via.single", ("session", sessionName), ("id", collide[0].Id)), null);
        var those = named.Count > 1 ? named : collide;
        return new Result(null!, null, ConductorMessages.Text("turn.launch.binding#ambiguous", ("session", sessionName), ("count", those.Count), ("ids", string.Join(", ", those.Select(v => v.Id)))));
    }

    // match the id as a token, not a substring of another
    private static bool NamesId(string output, string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        for (var i = output.IndexOf(id, StringComparison.Ordinal); i >= 0; i = output.IndexOf(id, i + 1, StringComparison.Ordinal))
        {
            var before = i == 0 ? '\0' : output[i - 1];
            var after = i + id.Length == output.Length ? '\0' : output[i + id.Length];
            if (!IsIdChar(before) && !IsIdChar(after)) return true;
        }
        return false;
    }

    private static bool IsIdChar(char c) => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_';

    private static readonly Regex Ansi = new(@"\x1B\[[0-9;?]*[A-Za-z]", RegexOptions.Compiled);

    public sealed record Result(TurnView Turn, string? Via, string? Ambiguity);
}
