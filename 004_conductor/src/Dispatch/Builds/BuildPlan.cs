using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>One build declaration: a C# build/test step, or an allow-listed npm script to run as an
/// instrumentation step.</summary>
/// <param name="Kind">Step runner discriminator.</param>
/// <param name="Target">Repo-relative build target (.NET steps) or package directory (npm-script step).</param>
/// <param name="Script">npm script name; a name the command vocabulary already allows.</param>
/// <param name="Reporter">Machine summary format; absent → plain exit-code semantics.</param>
/// <param name="InstrumentExitCodes">Failures the script converts to success (npm-script step).</param>
/// <param name="Host">The machine the step runs on. Absent → Windows; <see cref="BuildStepHost.Wsl"/>
/// runs it under `wsl -e` — Linux-only tests must never carry a Windows result.</param>
/// <param name="Reads">Paths, relative to the target work folder, that this step reads. Absent → the
/// compiled project-reference closure is read.</param>
#if SECOND_COPY // BuildStepSpec: Dispatch/Builds/BuildStepSpec.cs derlenir
public sealed record BuildStepSpec(
    BuildStepKind Kind,
    string Target = "",
    string? Script = null,
    string? Reporter = null,
    IReadOnlyList<int>? InstrumentExitCodes = null,
    BuildStepHost Host = BuildStepHost.Windows,
    IReadOnlyList<string>? Reads = null);
#endif

/// <summary>The step kinds a build plan may declare — closed, like the verb vocabulary.</summary>
public enum BuildStepKind
{
    /// <summary>`dotnet build` on a .NET build project.</summary>
    DotnetBuild,
    /// <summary>`dotnet test` against a .NET source build project.</summary>
    DotnetTest,
    /// <summary>An allow-listed npm script in a package directory — an instrumentation step.</summary>
    NpmScript,
    /// <summary>`dotnet ef migrations has-pending-model-changes` against the source-built startup host.</summary>
    EfPendingModelChanges
}

public sealed record BuildPlan(IReadOnlyList<BuildStepSpec> Steps)
{
    internal static readonly IReadOnlyDictionary<string, BuildStepKind> KindNames =
        new Dictionary<string, BuildStepKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["dotnet-build"] = BuildStepKind.DotnetBuild,
            ["dotnet-test"] = BuildStepKind.DotnetTest,
            ["npm-script"] = BuildStepKind.NpmScript,
            ["ef-pending-model-changes"] = BuildStepKind.EfPendingModelChanges
        };

    private static readonly Regex ScriptName = new(@"^[A-Za-z0-9][A-Za-z0-9:._-]*$", RegexOptions.CultureInvariant);

    internal static bool RequiresScript(BuildStepKind kind) => kind == BuildStepKind.NpmScript;

    /// <summary>The inferred one-step fallback for repos that declare no `## Builds` section.</summary>
    public static BuildPlan FromTarget(string target) => new(
    [
        new BuildStepSpec(BuildStepKind.DotnetBuild, target),
        new BuildStepSpec(BuildStepKind.DotnetTest, target, Reporter: "trx")
    ]);

    /// <summary>Parse and validate raw step payloads: a malformed plan is input
    /// invalid, never guessed around at run time.</summary>
    public static IReadOnlyList<BuildStepSpec> Parse(IReadOnlyList<StepPayload> steps)
    {
        var result = new List<BuildStepSpec>(steps.Count);
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            var where = $"worktree-scopes: steps[{i}]";
            var unknown = step.Unknown?.Keys.FirstOrDefault();
            if (unknown is not null)
            {
                throw new JsonException(ConductorMessages.Text("build.scope.step.field.unknown",
                    ("where", where),
                    ("field", unknown),
                    ("fields", string.Join(", ", StepPayload.Fields))));
            }
            if (string.IsNullOrWhiteSpace(step.Kind) || !KindNames.TryGetValue(step.Kind.Trim(), out var kind))
            {
                throw new JsonException(ConductorMessages.Text("build.plan.step.kind.unknown",
                    ("where", where), ("kind", step.Kind ?? ""), ("valid", string.Join(", ", KindNames.Keys))));
            }
            var path = (kind == BuildStepKind.NpmScript ? step.Dir : step.Target)?.Trim();
            if (string.IsNullOrEmpty(path))
            {
                throw new JsonException(kind == BuildStepKind.NpmScript
                    ? ConductorMessages.Text("build.plan.step.dir.required", ("where", where))
                    : ConductorMessages.Text("build.plan.step.target.required",
                        ("where", where), ("kind", step.Kind)));
            }
            if (Path.IsPathRooted(path) || path.Split('/', '\\').Contains(".."))
            {
                throw new JsonException(ConductorMessages.Text("build.plan.step.path.outside",
                    ("where", where), ("path", path)));
            }
            if (kind != BuildStepKind.NpmScript && step.InstrumentExitCodes is not null)
            {
                throw new JsonException(ConductorMessages.Text("build.plan.step.exit.codes.npm.only",
                    ("where", where), ("kind", step.Kind)));
            }
            var host = Host(where, kind, step);
            var reads = Reads(where, step);
            result.Add(kind switch
            {
                BuildStepKind.DotnetBuild or BuildStepKind.EfPendingModelChanges =>
                    new BuildStepSpec(kind, path, Reads: reads),
                BuildStepKind.DotnetTest => new BuildStepSpec(kind, path, Reporter: "trx", Host: host, Reads: reads),
                _ => NpmStep(where, path, step) with
                {
                    Reads = reads
                }
            });
        }
        return result;
    }

    /// <summary>The declared reads, normalized repo-relative and boundary-checked: absent →
    /// the project-reference-closure fallback; present → relative paths, no `..`, lexically inside
    /// the work folder. An empty list is rejected.</summary>
    private static IReadOnlyList<string>? Reads(string where, StepPayload step)
    {
        if (step.Reads is null) return null;
        if (step.Reads.Count == 0)
        {
            throw new JsonException(ConductorMessages.Text("build.scope.step.reads.empty",
                ("where", where), ("field", StepPayload.ReadsField)));
        }
        var result = new List<string>(step.Reads.Count);
        for (var i = 0; i < step.Reads.Count; i++)
        {
            var path = step.Reads[i];
            var normalized = path is null ? "" : RepoPaths.Relative(path);
            if (normalized.Length == 0)
            {
                throw new JsonException(ConductorMessages.Text("build.scope.step.reads.item.empty",
                    ("where", where), ("field", StepPayload.ReadsField), ("index", i)));
            }
            if (Path.IsPathRooted(path!.Trim()) || normalized.Split('/').Contains(".."))
            {
                throw new JsonException(ConductorMessages.Text("build.scope.step.reads.item.outside",
                    ("where", where), ("field", StepPayload.ReadsField), ("index", i), ("path", path)));
            }
            if (!result.Contains(normalized, StringComparer.OrdinalIgnoreCase)) result.Add(normalized);
        }
        return result;
    }

    /// <summary>The execution host — absent means Windows; Wsl is valid for test steps only,
    /// so a value the code doesn't know, or Wsl on a build step, is rejected rather than mapped to
    /// Windows and silently wrong.</summary>
    private static BuildStepHost Host(string where, BuildStepKind kind, StepPayload step)
    {
        var normalized = step.Host?.Trim();
        if (string.IsNullOrEmpty(normalized)) return BuildStepHost.Windows;
        if (!BuildStepHostNames.All.TryGetValue(normalized, out var host))
        {
            throw new JsonException(ConductorMessages.Text("build.plan.step.host.unknown",
                ("where", where), ("host", normalized), ("valid", string.Join(", ", BuildStepHostNames.All.Keys))));
        }
        if (host == BuildStepHost.Wsl && kind != BuildStepKind.DotnetTest)
        {
            throw new JsonException(ConductorMessages.Text("build.plan.step.host.wsl.test.only",
                ("where", where), ("kind", step.Kind)));
        }
        return host;
    }

    private static BuildStepSpec NpmStep(string where, string dir, StepPayload step)
    {
        var script = step.Script?.Trim();
        if (string.IsNullOrEmpty(script) || !ScriptName.IsMatch(script))
        {
            throw new JsonException(ConductorMessages.Text("build.plan.step.script.invalid",
                ("where", where), ("script", step.Script ?? "")));
        }
        var reporter = step.Reporter?.Trim();
        if (!string.IsNullOrEmpty(reporter) && !string.Equals(reporter, "vitest-json", StringComparison.OrdinalIgnoreCase))
        {
            throw new JsonException(ConductorMessages.Text("build.plan.step.reporter.unknown",
                ("where", where), ("reporter", reporter), ("valid", "vitest-json")));
        }
        var codes = step.InstrumentExitCodes;
        if (codes is not null && (codes.Count == 0 || codes.Contains(0)))
        {
            throw new JsonException(ConductorMessages.Text("build.plan.step.exit.codes.invalid",
                ("where", where), ("codes", string.Join(", ", codes))));
        }
        return new BuildStepSpec(BuildStepKind.NpmScript, dir, script,
            string.IsNullOrEmpty(reporter) ? null : "vitest-json",
            codes is null ? null : codes.Distinct().ToList());
    }

    /// <param name="Reads">Paths, relative to the target work folder, the command reads beyond the
    /// repo's declared project dependencies. Absent → the project-reference closure.</param>
    public sealed record StepPayload(string Kind, string? Target = null, string? Dir = null, string? Script = null,
        string? Reporter = null, List<int>? InstrumentExitCodes = null, string? Host = null, List<string>? Reads = null)
    {
        /// <summary>The wire name of the per-step reads payload.</summary>
        public const string ReadsField = "reads";

        internal static readonly IReadOnlyList<string> Fields =
            ["kind", "target", "dir", "script", "reporter", "instrumentExitCodes", "host", ReadsField];

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Unknown { get; init; }
    }
}
