/*
 * Parses `git diff --numstat` text into per-file changes and judges them against scope and size
 * options. Parsing keeps lines it cannot read apart from the changes. The overload taking a parse
 * result runs the list-based check and then forces rejection whenever any line was skipped, so an
 * unchecked change can never pass. The list-based check collects violations and observations, and
 * a result is accepted only when there are no violations. All path matching is delegated to
 * RepoPaths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Degisiklik kapisi: arac yalniz izinli kapsamda, makul boyutta degisiklik yaptiysa gecer.
/// Numstat girdisi: `git diff --numstat` ciktisi (eklenen<TAB>silinen<TAB>dosya).</summary>
public static class ChangeGate
{
    /// <summary>Ayristirilmis numstat'i denetler; ayristirilamayan her satir ihlal sayilir.</summary>
    public static ChangeGateResult Evaluate(NumstatParseResult parsed, ChangeGateOptions options)
    {
        // The list-based check runs first so its violations and observations are kept, with
        // skipped-line violations appended after them.
        var result = Evaluate(parsed.Changes, options);
        if (parsed.SkippedLines.Count == 0) return result;
        var violations = new List<ChangeGateViolation>(result.Violations);
        foreach (var line in parsed.SkippedLines)
            violations.Add(new ChangeGateViolation(
                "unparsed-line",
                $"numstat satiri ayristirilamadi, degisiklik DENETLENMEDI: {line}"));
        // Rejection is forced here even if the list-based check accepted, since a skipped line may
        // hide a change.
        return new ChangeGateResult(Accepted: false, violations, result.Observations);
    }

    public static ChangeGateResult Evaluate(
        IReadOnlyList<FileChange> changes,
        ChangeGateOptions options)
    {
        var violations = new List<ChangeGateViolation>();
        var observations = new List<ChangeGateObservation>();
        if (options.RequireChanges && changes.Count == 0)
            violations.Add(new ChangeGateViolation(
                "no-changes",
                "Kosum hicbir dosyayi degistirmedi -- arac model ciktisini uygulamamis olabilir."));
        var allowed = options.AllowedPaths;
        // A null or empty allow-list turns the scope check off entirely, so no path is reported as
        // out of scope.
        if (allowed is { Count: > 0 })
            foreach (var change in changes)
                if (!IsAllowed(change.Path, allowed, options.ExcludedPaths))
                {
                    // Kapsam sozlesmeyse ihlal, degilse yalniz gozlem.
                    if (options.ScopeIsContract)
                        violations.Add(new ChangeGateViolation("out-of-scope", $"Kapsam disi dosya degistirildi: {change.Path}"));
                    else
                        observations.Add(new ChangeGateObservation("out-of-scope", $"Kapsam disi dosya degistirildi: {change.Path}"));
                }
        // Binary files are excluded because their counts are -1; with a limit of 50, a text file
        // with 80 net deletions is a violation.
        if (options.MaxNetDeletions is { } max)
            foreach (var change in changes)
                if (!change.IsBinary && change.NetDeletions > max)
                    violations.Add(new ChangeGateViolation(
                        "net-deletion",
                        $"{change.Path}: net {change.NetDeletions} satir silindi (sinir {max}) -- dosya kisaltilmis olabilir."));
        return new ChangeGateResult(
            Accepted: violations.Count == 0,
            Violations: violations,
            Observations: observations);
    }

    /// <summary>`git diff --numstat` ciktisini ayristirir (eklenen<TAB>silinen<TAB>yol; ikili dosyalar - - olarak -1 sayilir).</summary>
    public static IReadOnlyList<FileChange> ParseNumstat(string numstat) =>
        ParseNumstatDetailed(numstat).Changes;

    /// <summary>`git diff --numstat` ciktisini ayristirir; ayristirilamayan satirlar
    /// <see cref="NumstatParseResult.SkippedLines"/> icinde toplanir.</summary>
    public static NumstatParseResult ParseNumstatDetailed(string numstat)
    {
        var changes = new List<FileChange>();
        var skipped = new List<string>();
        if (string.IsNullOrWhiteSpace(numstat)) return new NumstatParseResult(changes, skipped);
        // CRLF is normalised first so splitting on '\n' alone works, and any stray '\r' is removed
        // by the trim below.
        foreach (var rawLine in numstat.Replace("\r\n", "\n").Split('\n'))
        {
            // A leading byte-order mark is trimmed too, so it cannot corrupt the first count.
            var line = rawLine.Trim(' ', '\t', '\r', '\n', '\uFEFF');
            if (line.Length == 0) continue;
            // Empty fields are dropped, so doubled tabs collapse; "3\t1\tsrc/a.cs" gives three
            // parts.
            var parts = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than three fields, such as "3\t1", are recorded as skipped rather
            // than dropped silently.
            if (parts.Length < 3)
            {
                skipped.Add(line);
                continue;
            }
            var added = ParseCount(parts[0]);
            var deleted = ParseCount(parts[1]);
            // Fields after the second are rejoined with single tabs, restoring a path that itself
            // contained tabs.
            var repoPath = Unquote(string.Join('\t', parts, 2, parts.Length - 2));
            // A null result means the quoted path could not be decoded, so the line is skipped.
            if (repoPath is null) { skipped.Add(line); continue; }
            var relative = RepoPaths.Relative(repoPath);
            // A path that reduces to nothing relative to the repository is treated as unreadable.
            if (relative.Length == 0) { skipped.Add(line); continue; }
            changes.Add(new FileChange(relative, added, deleted));
        }
        return new NumstatParseResult(changes, skipped);
    }

    /// <summary>
    /// Any non-numeric count, such as the "-" git prints for binary files, becomes -1.
    /// </summary>
    private static int ParseCount(string token) => int.TryParse(token, out var n) ? n : -1;

    /// <summary>Git'in tirnakli yol alanini cozer (<see cref="RepoPaths.UnquoteGit"/>).</summary>
    private static string? Unquote(string field) => RepoPaths.UnquoteGit(field);

    /// <summary>
    /// A path passes only if some allowed entry covers it and no excluded entry does; a null
    /// exclusion list counts as empty.
    /// </summary>
    private static bool IsAllowed(string path, IReadOnlyList<string> allowed, IReadOnlyList<string>? excluded) =>
        allowed.Any(entry => RepoPaths.Covers(entry, path))
        && !(excluded ?? Array.Empty<string>()).Any(entry => RepoPaths.Covers(entry, path));
}
