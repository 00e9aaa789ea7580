/*
 * Checks whether each of a lane's commits is reachable from a CI tag on the origin remote, by
 * running git in the lane's working tree. MeasureAsync resolves the leg to choose the verified or
 * published tag name from options, then validates the commits. It reads the tag's local commit,
 * force-fetches only that tag ref from origin, and reads it again, so the result carries both the
 * before and after targets. Each commit then gets a verdict from merge-base --is-ancestor, or
 * "unmeasured" when the tag cannot be resolved. A bad leg or bad commit input throws a rejection
 * before any git command runs.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using static PriroTec.Conductor.Messages.ConductorMessages;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Measures whether a lane's driven commit is an ancestor of the remote
/// tag/publish point.</summary>
public sealed partial class LaneCiAncestry
{
    /// <summary>
    /// Bounds only the fetch; the rev-parse and merge-base calls run under the caller's token
    /// alone.
    /// </summary>
    public static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Counted after trimming and de-duplication, so 60 entries holding 20 duplicates still pass.
    /// </summary>
    public const int MaxCommits = 50;

    public const string VerdictAncestor = "ancestor";
    public const string VerdictNotAncestor = "not-ancestor";
    /// <summary>
    /// Used both when the tag has no commit and when merge-base exits with something other than 0
    /// or 1.
    /// </summary>
    public const string VerdictUnmeasured = "unmeasured";

    public const string FetchFetched = "fetched";
    public const string FetchFailed = "failed";
    public const string FetchTimedOut = "timeout";

    public const string LegDrift = "drift";
    public const string LegPublish = "publish";

    public static readonly IReadOnlyList<string> Legs = new[] { LegDrift, LegPublish };

    private readonly IProcessRunner processRunner;
    private readonly IOptions<ConductorOptions> options;

    public LaneCiAncestry(IProcessRunner processRunner, IOptions<ConductorOptions> options)
    {
        this.processRunner = processRunner;
        this.options = options;
    }

    /// <summary>
    /// Accepts 7 to 40 hex digits in either case: "abc1234" passes, while "abc123" has six digits
    /// and fails.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{7,40}$")]
    private static partial Regex CommitPattern();

    public Task<CiAncestryResult> MeasureAsync(
        string tree, IReadOnlyList<string> commits, CancellationToken ct)
        => MeasureAsync(tree, commits, leg: null, ct);

    /// <param name="leg">
    /// Which signed tag to measure against: <see cref="LegDrift"/> (the default)
    /// or <see cref="LegPublish"/>.
    /// </param>
    public async Task<CiAncestryResult> MeasureAsync(
        string tree, IReadOnlyList<string> commits, string? leg, CancellationToken ct)
    {
        var resolvedLeg = ResolveLeg(leg);
        var validated = Validate(commits);

        var tagName = resolvedLeg == LegPublish
            ? options.Value.Turns.CiPublishedTag.Trim()
            : options.Value.Turns.CiVerifiedTag.Trim();
        var tagRef = "refs/tags/" + tagName;

        // Read before the fetch so the caller can tell whether the fetch moved the tag. If the
        // fetch fails, the second read still returns the local target and measurement goes on
        // against it.
        var previous = await TagCommitAsync(tree, tagRef, ct);
        var fetch = await FetchAsync(tree, tagName, tagRef, ct);
        var tagCommit = await TagCommitAsync(tree, tagRef, ct);

        var verdicts = new List<CiAncestryVerdict>(validated.Count);
        foreach (var commit in validated)
        {
            // Commits are checked one after another, one git process each, in first-occurrence
            // order.
            verdicts.Add(tagCommit is null
                ? new CiAncestryVerdict(
                    commit, VerdictUnmeasured, null,
                    Text("lane.ci.tag.missing", ("tag", tagName)))
                : await AncestryAsync(tree, commit, tagCommit, ct));
        }

        return new CiAncestryResult(
            resolvedLeg, tagName, tagCommit, previous, fetch, verdicts);
    }

    private static string ResolveLeg(string? leg)
    {
        // Null and whitespace-only input both fall back to the drift leg.
        var value = (leg ?? "").Trim();
        if (value.Length == 0)
        {
            // Defaulted, not required.
            return LegDrift;
        }

        // The match is case-insensitive and returns the canonical constant, so "Publish" becomes
        // "publish".
        var match = Legs.FirstOrDefault(l => string.Equals(
            l, value, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            throw ConductorException.Rejected(
                "lane.ci.leg.invalid",
                Text("lane.ci.leg.invalid",
                    ("leg", value), ("legs", string.Join(" | ", Legs))));
        }

        return match;
    }

    private static IReadOnlyList<string> Validate(IReadOnlyList<string>? commits)
    {
        // Case-insensitive Distinct keeps the first spelling, so "ABC1234" followed by "abc1234"
        // leaves only "ABC1234".
        var cleaned = (commits ?? Array.Empty<string>())
            .Select(c => (c ?? "").Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (cleaned.Count == 0)
        {
            throw ConductorException.Rejected(
                "lane.ci.commits.required", Text("lane.ci.commits.required"));
        }

        // The size check comes before the pattern check, so an oversized list is rejected without
        // listing its bad entries.
        if (cleaned.Count > MaxCommits)
        {
            throw ConductorException.Rejected(
                "lane.ci.commits.too.many",
                Text("lane.ci.commits.too.many",
                    ("count", cleaned.Count), ("max", MaxCommits)));
        }

        // Every non-matching entry is gathered, so one rejection names them all.
        var invalid = cleaned.Where(c => !CommitPattern().IsMatch(c)).ToList();
        if (invalid.Count > 0)
        {
            throw ConductorException.Rejected(
                "lane.ci.commit.invalid",
                Text("lane.ci.commit.invalid", ("commits", string.Join(", ", invalid))));
        }

        return cleaned;
    }

    private async Task<CiTagFetch> FetchAsync(
        string tree, string tag, string tagRef, CancellationToken ct)
    {
        // Fetching a tag ref itself: the ref is written explicitly and `--tags` is
        // off, so nothing outside that ref is created or moved.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels either when the caller cancels or when the timeout elapses.
        cts.CancelAfter(FetchTimeout);

        try
        {
            // The leading "+" forces the local tag to follow origin even when the update is not a
            // fast-forward. GIT_TERMINAL_PROMPT=0 makes git fail instead of waiting for
            // credentials.
            var fetched = await processRunner.RunAsync(
                "git",
                new[]
                {
                    "fetch", "--quiet", "--no-tags", "origin",
                    $"+{tagRef}:{tagRef}",
                },
                tree,
                new Dictionary<string, string> { ["GIT_TERMINAL_PROMPT"] = "0" },
                cancellationToken: cts.Token);

            // A failed fetch is reported as a status rather than thrown, so verdicts still come
            // from the local tag.
            if (!fetched.Success)
            {
                return new CiTagFetch(
                    FetchFailed,
                    Text("lane.ci.fetch.failed",
                        ("tag", tag), ("exitCode", fetched.ExitCode),
                        ("stderr", fetched.Stderr.Trim())));
            }

            return new CiTagFetch(FetchFetched, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the timeout fired and the caller's token was not cancelled; a
            // cancellation by the caller propagates out.
            return new CiTagFetch(
                FetchTimedOut,
                Text("lane.ci.fetch.timeout",
                    ("tag", tag),
                    ("seconds", FetchTimeout.TotalSeconds.ToString("0"))));
        }
    }

    private async Task<string?> TagCommitAsync(string tree, string tagRef, CancellationToken ct)
    {
        // "^{commit}" peels an annotated tag to its commit. With --verify --quiet, a missing ref
        // gives a failing exit and no output.
        var result = await processRunner.RunAsync(
            "git",
            new[] { "rev-parse", "--verify", "--quiet", tagRef + "^{commit}" },
            tree, cancellationToken: ct);

        var commit = result.Stdout.Trim();
        return result.Success && commit.Length > 0 ? commit : null;
    }

    private async Task<CiAncestryVerdict> AncestryAsync(
        string tree, string commit, string tagCommit, CancellationToken ct)
    {
        // The commit must be reachable from the tag target.
        var result = await processRunner.RunAsync(
            "git",
            new[] { "merge-base", "--is-ancestor", commit, tagCommit },
            tree, cancellationToken: ct);

        // Exit 0 means the commit is reachable from the tag and 1 means it is not. Any other code,
        // such as git failing on an unknown commit, becomes unmeasured with git's stderr.
        return result.ExitCode switch
        {
            0 => new CiAncestryVerdict(commit, VerdictAncestor, 0, null),
            1 => new CiAncestryVerdict(commit, VerdictNotAncestor, 1, null),
            _ => new CiAncestryVerdict(
                commit, VerdictUnmeasured, result.ExitCode,
                Text("lane.ci.ancestry.unmeasured",
                    ("commit", commit), ("exitCode", result.ExitCode),
                    ("stderr", result.Stderr.Trim()))),
        };
    }
}

/// <summary>
/// Hints is omitted from JSON while it is null, and it is never set in this code.
/// </summary>
public sealed record CiAncestryResult(
    string Leg,
    string Tag,
    string? TagCommit,
    string? PreviousTagCommit,
    CiTagFetch Fetch,
    IReadOnlyList<CiAncestryVerdict> Commits,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Hints = null);

/// <summary>
/// ExitCode is null only in the missing-tag case, where no merge-base ran.
/// </summary>
public sealed record CiAncestryVerdict(
    string Commit,
    string Verdict,
    int? ExitCode,
    string? Detail);

/// <summary>
/// Status holds one of the Fetch constants, and Detail is null only on a successful fetch.
/// </summary>
public sealed record CiTagFetch(string Status, string? Detail);
