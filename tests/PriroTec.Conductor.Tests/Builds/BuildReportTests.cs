/*
 * Exercises the build readers and helpers against files in a temporary dir. trx and vitest JSON
 * reports are parsed into counts, failures, skips and class timings, the worktree scopes file is
 * turned into a step plan, the tests a diff adds or changes are detected, and files are reverted
 * to a base commit in a git repository. The vitest and git tests need node and git on the machine.
 */
using System.Diagnostics;
using Microsoft.Extensions.Options;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Process;

namespace PriroTec.Conductor.Tests.Builds;

/// <summary>Test raporlarinin okunmasi (trx, vitest) ve eski kod tanimasi.</summary>
public sealed class BuildReportTests : TempDirTest
{
    [Fact]
    public void Trx_reads_totals_failures_skips_and_class_times()
    {
        File.WriteAllText(Path.Combine(dir, "run.trx"), """
            <TestRun xmlns="http://microsoft.com/schemas/VisualStudio/TeamTest/2010">
              <Results>
                <UnitTestResult testId="1" testName="A.Ok" outcome="Passed" duration="00:00:01.5000000" />
                <UnitTestResult testId="2" testName="A.Bad" outcome="Failed" duration="00:00:00.5000000">
                  <Output><ErrorInfo><Message>boom</Message></ErrorInfo></Output></UnitTestResult>
                <UnitTestResult testId="3" testName="B.Later" outcome="NotExecuted" />
              </Results>
              <TestDefinitions>
                <UnitTest id="1"><TestMethod className="N.A" /></UnitTest>
                <UnitTest id="2"><TestMethod className="N.A" /></UnitTest>
              </TestDefinitions>
              <ResultSummary><Counters total="3" passed="1" failed="1" notExecuted="1" /></ResultSummary>
            </TestRun>
            """);

        // The counts agree with both the Counters element and the per-result outcomes: one passed,
        // one failed and one not executed out of three.
        var report = TrxReport.Read(dir);

        Assert.Equal(new TestCounts(3, 1, 1, 1), report.Counts);
        Assert.Equal(new FailedTest("A.Bad", "boom"), Assert.Single(report.Failures));
        Assert.Equal("B.Later", Assert.Single(report.Skipped!.Tests).Name);
        // Class time adds up the durations of results whose testId maps to a class: 1.5 s plus 0.5
        // s under N.A gives 2000 ms. B.Later has neither a definition nor a duration.
        Assert.Equal(new TestClassDuration("N.A", 2000), Assert.Single(report.Timings!.Classes));
        // A path that holds no trx file gives the shared TestReport.None instance, not a new empty
        // report.
        Assert.Same(TestReport.None, TrxReport.Read(Path.Combine(dir, "missing")));
    }

    [Fact]
    public void Vitest_reporter_module_writes_what_the_report_reader_reads()
    {
        // Reporter modulu node ile, vitest'in kendisi yerine sahte bir dosya agaciyla kosulur.
        VitestReporterModule.WriteTo(dir);
        // Backslashes become forward slashes so these paths can sit inside JavaScript string
        // literals without escaping.
        var tree = Path.Combine(dir, "tree").Replace('\\', '/');
        var output = Path.Combine(dir, "vitest.json").Replace('\\', '/');
        // Importing an absolute path dynamically needs a file URL, hence AbsoluteUri.
        var module = new Uri(Path.Combine(dir, VitestReporterModule.FileName)).AbsoluteUri;
        File.WriteAllText(Path.Combine(dir, "run.mjs"), $$"""
            const { default: Reporter } = await import('{{module}}');
            const r = new Reporter(); r.onInit({ config: { outputFile: '{{output}}' } });
            const t = (name, state, errors) => ({ type: 'test', name, mode: 'run', result: { state, errors } });
            r.onFinished([
              { name: 'a', filepath: '{{tree}}/src/a.test.ts', result: { state: 'fail' }, tasks: [{ type: 'suite', name: 'math',
                tasks: [t('adds', 'pass'), t('subs', 'fail', [{ message: 'expected 1' }]), { type: 'test', name: 'later', mode: 'skip' }] }] },
              { name: 'b', filepath: '{{tree}}/src/b.test.ts', result: { state: 'fail', errors: [{ message: 'SyntaxError' }] }, tasks: [] }]);
            """);
        using (var node = Process.Start("node", Path.Combine(dir, "run.mjs")))
        {
            node.WaitForExit();
            Assert.Equal(0, node.ExitCode);
        }

        // Passing the tree root makes test names relative to it, as in src/a.test.ts > math subs.
        var report = VitestJsonReport.Read(output, tree);

        Assert.Equal(new TestCounts(3, 1, 1, 1), report.Counts);
        // File b has no tests but carries a file-level error, so it appears as a failure under its
        // path alone, while the counts stay at the three tests of file a.
        Assert.Equal(["src/a.test.ts > math subs", "src/b.test.ts"], report.Failures.Select(f => f.Name));
        Assert.Equal("src/a.test.ts > math later", Assert.Single(report.Skipped!.Tests).Name);
    }

    [Fact]
    public void Scopes_file_area_declares_the_plan_a_build_runs()
    {
        var file = new WorktreeScopesFile("worktree-scopes.json", """
            {
              "web": { "cone": ["src/web"], "steps": [
                { "kind": "dotnet-build", "target": "src/web/Web.csproj" },
                { "kind": "dotnet-test", "target": "tests/Web.Tests/Web.Tests.csproj", "host": "wsl" },
                { "kind": "npm-script", "dir": "src/web/ui", "script": "test", "reporter": "vitest-json" } ] },
              "api": { "build": "src/api/Api.csproj" }
            }
            """);

        var plan = file.Find(new PhaseArea("own", "web"))!.Entry.Plan!;

        // Area web declares explicit steps. A step name joins the kind, an @host suffix and a
        // :script suffix, then the target or dir.
        Assert.Equal(["dotnet-build src/web/Web.csproj", "dotnet-test@wsl tests/Web.Tests/Web.Tests.csproj", "npm-script:test src/web/ui"],
            plan.Steps.Select(DispatchBuildGate.StepName));
        // The dotnet-test step gets trx without naming a reporter, the npm step keeps its declared
        // vitest-json, and the build step has none.
        Assert.Equal([null, "trx", "vitest-json"], plan.Steps.Select(s => s.Reporter));
        // Adimsiz kayit kok kuralina duser: bir build, bir test adimi.
        Assert.Equal([BuildStepKind.DotnetBuild, BuildStepKind.DotnetTest],
            file.Find(new PhaseArea("own", "api"))!.Entry.Plan!.Steps.Select(s => s.Kind));
        Assert.Null(file.Find(new PhaseArea("own", "cli")));
    }

    [Theory]
    [InlineData("Calc.cs", new[] { 5, 6, 7, 8, 9 }, "CalcTests.Adds", BuildOldCodeChange.New)]
    [InlineData("Calc.cs", new[] { 8 }, "CalcTests.Adds", BuildOldCodeChange.Existing)]
    [InlineData("calc.test.ts", new[] { 2, 3 }, "adds", BuildOldCodeChange.New)]
    public void Old_code_detection_names_the_tests_a_diff_declares(string path, int[] added, string name, BuildOldCodeChange change)
    {
        var content = path.EndsWith(".cs")
            ? "namespace N;\n\npublic class CalcTests\n{\n    [Fact]\n    public void Adds()\n    {\n        Assert.Equal(2, 1 + 1);\n    }\n}\n"
            : "import { it, expect } from 'vitest';\nit('adds', () => {\n  expect(1 + 1).toBe(2);\n});\n";
        var lines = content.Split('\n');
        // Added line numbers are 1-based, so line n takes lines[n - 1] of the content.
        var file = new BuildDiffFile(path, [new BuildDiffHunk([], [.. added.Select(n => new BuildDiffLine(n, lines[n - 1]))])]);

        var (tests, undetermined) = BuildOldCodeDetector.Detect(file, content);

        var test = Assert.Single(tests);
        Assert.Equal((name, change), (test.Name, test.Change));
        // Only the C# file carries a namespace, N; the vitest test has none.
        Assert.Equal(path.EndsWith(".cs") ? "N" : null, test.Namespace);
        Assert.Empty(undetermined);
    }

    // Eski kod geri alimi: ASCII disi adli dosya tabandaki icerigine doner, silinmez.
    [Fact]
    public async Task Old_code_revert_restores_a_non_ascii_path_at_the_base()
    {
        // Builds a repository with one commit holding the old content, then edits the non-ASCII
        // file in the working tree.
        Git(dir, "init", "-q", "-b", "main");
        File.WriteAllText(Path.Combine(dir, "Ölçü.cs"), "eski\n");
        Git(dir, "add", ".");
        Git(dir, "commit", "-q", "-m", "taban");
        var baseCommit = Git(dir, "rev-parse", "HEAD");
        File.WriteAllText(Path.Combine(dir, "Ölçü.cs"), "yeni\n");
        var trees = new BuildTrees(new ProcessRunner(), Options.Create(new ConductorOptions()));

        // The revert returns null, and the file is back to its base content rather than removed.
        Assert.Null(await trees.RevertOldCodeFilesAsync(dir, baseCommit, ["Ölçü.cs"], default));
        Assert.Equal("eski\n", File.ReadAllText(Path.Combine(dir, "Ölçü.cs")));
    }
}
