using System.Linq;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>What <c>build</c> found in the test files a changeset's diff touches (E4011).</summary>
/// <param name="Findings">The measured findings. <c>null</c> only when nothing was measurable.</param>
/// <param name="Absence">Why power was not measured.</param>
public sealed record BuildTestPowerReport(
    string? Range = null,
    int? Checked = null,
    int? Total = null,
    IReadOnlyList<BuildTestPowerFinding>? Findings = null,
    int? UnparsedTotal = null,
    IReadOnlyList<string>? Unparsed = null,
    string? Absence = null)
{
    /// <summary>How many findings the default text and JSON form each carry.</summary>
    public const int MaxReported = 10;

    private const int DescribedUnparsed = 3;

    /// <summary>Why power is not measured because the test server was not reached.</summary>
    public static string NotReachedAbsence => Conductor.Messages.ConductorMessages.Text("build.power.not.reached");

    /// <summary>Power that could not be measured, with the reason.</summary>
    public static BuildTestPowerReport Unmeasured(string absence, string? range = null)
        => new(range, Absence: absence);

    /// <summary>What <see cref="BuildTestPowerDetectors"/> found across a detailed diff.</summary>
    public static BuildTestPowerReport Measure(BuildChanges changes, BuildDiff diff, IBuildTreeView? tree = null)
    {
        var findings = BuildTestPowerDetectors.Detect(diff.Files, tree)
            .OrderBy(f => f.Path, StringComparer.Ordinal)
            .ThenBy(f => f.Line ?? 0)
            .ThenBy(f => f.Code)
            .ToList();
        return new BuildTestPowerReport(
            Range: changes.Range,
            Checked: diff.Files.Count,
            Total: findings.Count,
            Findings: findings,
            UnparsedTotal: diff.Unparsed.Count,
            Unparsed: diff.Unparsed);
    }

    /// <summary>This report with the arrays cut to <paramref name="limit"/> for the wire.</summary>
    public BuildTestPowerReport Trim(int limit = MaxReported) => this with
    {
        Findings = Findings is { Count: var count } && count > limit
            ? [.. Findings.Take(limit)]
            : Findings,
        Unparsed = Unparsed is { Count: var unparsedCount } && unparsedCount > limit
            ? [.. Unparsed.Take(limit)]
            : Unparsed,
    };

    /// <summary>The one-line summary a step's note carries.</summary>
    public string Describe()
    {
        if (Findings is null || Total is null)
        {
            return Conductor.Messages.ConductorMessages.Text("build.power.unmeasured", ("reason", Absence ?? Conductor.Messages.ConductorMessages.Text("build.report.no.reason")));
        }

        var unparsed = UnparsedTotal is > 0
            ? "; " + Conductor.Messages.ConductorMessages.Text("build.power.unparsed", ("total", UnparsedTotal), ("entries", string.Join(" | ", (Unparsed ?? []).Take(DescribedUnparsed)))) + (UnparsedTotal is > DescribedUnparsed ? " " + Conductor.Messages.ConductorMessages.Text("build.power.unparsed#part.first", ("count", DescribedUnparsed)) : string.Empty)
            : string.Empty;
        if (Total == 0)
        {
            return Conductor.Messages.ConductorMessages.Text("build.power.none", ("checked", Checked), ("unparsed", unparsed));
        }

        var groups = Findings
            .GroupBy(f => f.Code)
            .OrderBy(g => g.Key)
            .Select(g => $"{BuildTestPowerFinding.JsonCode(g.Key)} {g.Count()}");
        var trimmed = Total > MaxReported ? " " + Conductor.Messages.ConductorMessages.Text("build.report.trimmed", ("count", MaxReported)) : string.Empty;
        return Conductor.Messages.ConductorMessages.Text("build.power.findings", ("total", Total), ("codes", string.Join(", ", groups)), ("trimmed", trimmed)) + " -- "
            + string.Join(" ; ", Findings.Take(MaxReported).Select(f => f.Describe())) + unparsed;
    }
}
