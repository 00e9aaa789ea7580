/*
 * Feeds tool output, in the shapes the tools write, to the build parsers: a TRX file read by
 * TrxReport and a one-line diff read by BuildOldCodeDetector.
 */
using PriroTec.Conductor.Dispatch.Builds;

namespace PriroTec.Conductor.Tests.Builds;

/// <summary>Araclarin gercekte yazdigi bicimler: vstest trx sayaclari, ad alanli xunit ozniteligi.</summary>
public sealed class BuildToolOutputTests : TempDirTest
{
    [Fact]
    public void Trx_counts_a_skipped_test_that_vstest_leaves_out_of_notExecuted()
    {
        File.WriteAllText(Path.Combine(dir, "run.trx"), """
            <TestRun xmlns="http://microsoft.com/schemas/VisualStudio/TeamTest/2010">
              <Results>
                <UnitTestResult testId="1" testName="A.Ok" outcome="Passed" />
                <UnitTestResult testId="2" testName="A.Later" outcome="NotExecuted" />
              </Results>
              <ResultSummary><Counters total="2" executed="1" passed="1" failed="0" notExecuted="0" /></ResultSummary>
            </TestRun>
            """);

        // The summary counters say notExecuted is 0, yet one result row is NotExecuted. The
        // expected counts follow the rows, giving one skipped test out of two.
        Assert.Equal(new TestCounts(2, 1, 0, 1), TrxReport.Read(dir).Counts);
    }

    [Fact]
    public void Old_code_detection_reads_a_namespace_qualified_test_attribute()
    {
        const string content = "public class T\n{\n    [Xunit.Fact] public void Doubles() => Xunit.Assert.Equal(8, 4 * 2);\n}\n";
        var file = new BuildDiffFile("T.cs", [new BuildDiffHunk([], [new BuildDiffLine(3, content.Split('\n')[2])])]);

        var test = Assert.Single(BuildOldCodeDetector.Detect(file, content).Tests);

        Assert.Equal(("T.Doubles", BuildOldCodeChange.New), (test.Name, test.Change));
    }
}
