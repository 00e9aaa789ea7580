/*
 * Defines fixed dotted string codes that all share the prefix "build.step.gap.", one code for each
 * kind of gap such as an unread graph, an unresolved reference or an unparsed source. The codes
 * are plain constants, so they can be compared directly as strings. All gathers them into a single
 * list for callers that need every code.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

public static class BuildStepGapCodes
{
    public const string GraphUnread = "build.step.gap.graph.unread";
    public const string TargetProjects = "build.step.gap.target.projects";
    public const string TargetMissing = "build.step.gap.target.missing";
    public const string SolutionUnparsed = "build.step.gap.solution.unparsed";
    public const string SolutionProjectUnresolved = "build.step.gap.solution.project.unresolved";
    public const string ProjectMissing = "build.step.gap.project.missing";
    public const string ProjectUnparsed = "build.step.gap.project.unparsed";
    public const string ReferenceUnresolved = "build.step.gap.reference.unresolved";
    public const string ReferenceConditional = "build.step.gap.reference.conditional";
    public const string ImportUnresolved = "build.step.gap.import.unresolved";
    public const string ItemRepoRoot = "build.step.gap.item.repo.root";
    public const string SourceScanUnread = "build.step.gap.source.scan.unread";
    public const string SourceImportRepoRoot = "build.step.gap.source.import.repo.root";
    public const string SourceImportUnresolved = "build.step.gap.source.import.unresolved";
    public const string SourceUnparsed = "build.step.gap.source.unparsed";

    /// <summary>
    /// Holds all fifteen constants in declaration order. A new code must be added here as well, or
    /// anything that iterates All will not see it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        GraphUnread, TargetProjects, TargetMissing,
        SolutionUnparsed, SolutionProjectUnresolved,
        ProjectMissing, ProjectUnparsed, ReferenceUnresolved, ReferenceConditional, ImportUnresolved,
        ItemRepoRoot,
        SourceScanUnread, SourceImportRepoRoot, SourceImportUnresolved, SourceUnparsed
    ];
}
