/*
 * Reads every .trx file under a directory, recursively, and merges them into one TestReport:
 * counts from each file's ResultSummary counters, except skipped, which is counted from
 * NotExecuted results; failed and skipped test names from the results; and per-class durations
 * summed through the test-definition ids. An unreadable file or one without counters makes the
 * whole read return TestReport.None.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Sonuc klasorundeki TRX raporlari: sayilar ResultSummary sayaclarindan (atlanan sonuclardan), basarisiz ve atlanan
/// testler sonuclardan, sinif basina sure tanimlardaki sinif adindan.</summary>
public static class TrxReport
{
    /// <summary>
    /// The TRX schema namespace; every element lookup must be qualified with it or finds nothing.
    /// </summary>
    private static readonly XNamespace Ns = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";

    /// <summary>Rapor yoksa ya da okunamiyorsa <see cref="TestReport.None"/>.</summary>
    public static TestReport Read(string directory, string? treePath = null)
    {
        // A missing directory is treated like an empty one.
        var files = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.trx", SearchOption.AllDirectories) : [];
        if (files.Length == 0) return TestReport.None;
        TestCounts counts = new(0, 0, 0, 0);
        var failures = new List<FailedTest>();
        var skipped = new List<SkippedTestReport.Test>();
        var classes = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var file in files)
        {
            XElement root;
            try { root = XDocument.Load(file).Root!; }
            catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException) { return TestReport.None; }
            if (root.Element(Ns + "ResultSummary")?.Element(Ns + "Counters") is not { } c) return TestReport.None;
            // Sums the named counter attributes with missing ones as 0; failed includes error,
            // timeout and aborted.
            int N(params string[] names) => names.Sum(n => (int?)c.Attribute(n) ?? 0);
            var skippedBefore = skipped.Count;
            // Maps test id to class name; definitions without an id are left out.
            var classById = (root.Element(Ns + "TestDefinitions")?.Elements(Ns + "UnitTest") ?? [])
                .Where(u => u.Attribute("id") is not null)
                .ToDictionary(u => (string)u.Attribute("id")!, u => (string?)u.Element(Ns + "TestMethod")?.Attribute("className"));
            foreach (var result in root.Element(Ns + "Results")?.Descendants(Ns + "UnitTestResult") ?? [])
            {
                // A result without testName is recorded with an empty name.
                var name = (string?)result.Attribute("testName") ?? "";
                switch ((string?)result.Attribute("outcome"))
                {
                    case "Passed": break;
                    case "NotExecuted": skipped.Add(new(name)); break;
                    // Any outcome other than Passed or NotExecuted, or a missing one, counts as a
                    // failure.
                    default:
                        var message = result.Element(Ns + "Output")?.Element(Ns + "ErrorInfo")?.Element(Ns + "Message")?.Value;
                        failures.Add(new(name, message is null ? null : Trim(message)));
                        break;
                }
                // Durations add up only for results whose class is known and non-empty and whose
                // duration parses; e.g. 00:00:01.5 and 00:00:00.5 in one class give 2000 ms.
                if (classById.GetValueOrDefault((string?)result.Attribute("testId") ?? "") is { Length: > 0 } cls
                    && TimeSpan.TryParse((string?)result.Attribute("duration"), CultureInfo.InvariantCulture, out var duration))
                    classes[cls] = classes.GetValueOrDefault(cls) + (long)duration.TotalMilliseconds;
            }
            // Atlanan sayisi NotExecuted sonuclarindan: vstest notExecuted sayacina atlananlari yazmaz.
            counts = counts.Add(new(N("total"), N("passed"), N("failed", "error", "timeout", "aborted"), skipped.Count - skippedBefore));
        }
        // Timings and the skipped report are null when nothing was collected for them.
        return new TestReport(counts, failures,
            classes.Count == 0 ? null : new TestTimings([.. classes.Select(k => new TestClassDuration(k.Key, k.Value))]),
            skipped.Count == 0 ? null : new SkippedTestReport(counts.Skipped, skipped));
    }

    /// <summary>Hata iletisinin ilk satirlari, sinirli uzunlukta.</summary>
    public static string Trim(string message)
    {
        // Keeps the first three lines, then caps at 500 characters; a 600-character text becomes
        // 500 characters plus "...".
        var text = string.Join('\n', message.Trim().Split('\n').Take(3)).TrimEnd();
        return text.Length <= 500 ? text : text[..500] + "...";
    }
}
