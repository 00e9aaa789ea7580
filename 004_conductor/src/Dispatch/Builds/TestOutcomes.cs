using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>One concluded test in a branch's run.</summary>
public sealed partial record BuildTestOutcome(
    string? File,     // vitest: the test file
    string? Class,    // mstest: the test class name
    string Name,      // test name (mstest: fully qualified, parameterized cases suffixed "(...)")
    BuildTestOutcomeKind Kind,
    string? Message = null);

/// <summary>Reads whole-run test statuses out of report artifacts, for the verify of an in-progress run.
/// Never throws — a missing or unparseable artifact returns null.</summary>
public static class BuildTestOutcomes
{
    private static readonly XNamespace Ns = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";

    /// <summary>Every outcome in the TRX reports under a directory. Null when there are no reports yet — the
    /// caller must bound its own wait (nothing here knows a deadline).</summary>
    public static IReadOnlyList<BuildTestOutcome>? ReadTrx(string directory)
    {
        if (!Directory.Exists(directory)) return null;
        var files = Directory.GetFiles(directory, "*.trx", SearchOption.AllDirectories);
        if (files.Length == 0) return null;

        var outcomes = new List<BuildTestOutcome>();
        foreach (var file in files)
        {
            XElement? root;
            try { root = XDocument.Load(file).Root; }
            catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException) { return null; }

            // The definitions carry className; results carry the same testId.
            var classById = (root?.Element(Ns + "TestDefinitions")?.Elements(Ns + "UnitTest") ?? [])
                .Select(u => (Id: (string?)u.Attribute("id"), Class: (string?)u.Element(Ns + "TestMethod")?.Attribute("className")))
                .Where(u => u.Id is not null && !string.IsNullOrEmpty(u.Class))
                .GroupBy(u => u.Id!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Class!, StringComparer.OrdinalIgnoreCase);

            foreach (var result in root?.Element(Ns + "Results")?.Descendants(Ns + "UnitTestResult") ?? [])
            {
                var testName = (string?)result.Attribute("testName") ?? string.Empty;
                var testId = (string?)result.Attribute("testId");
                var cls = testId is not null && classById.TryGetValue(testId, out var known) ? known : ClassFromName(testName);
                var kind = ((string?)result.Attribute("outcome") ?? string.Empty).ToLowerInvariant() switch
                {
                    "passed" => BuildTestOutcomeKind.Passed,
                    "notexecuted" => BuildTestOutcomeKind.Skipped,
                    _ => BuildTestOutcomeKind.Failed,
                };
                var message = result.Element(Ns + "Output")?.Element(Ns + "ErrorInfo")?.Element(Ns + "Message")?.Value;
                outcomes.Add(new BuildTestOutcome(null, cls, testName, kind, message is null ? null : TrxReport.Trim(message)));
            }
        }
        return outcomes;
    }

    /// <summary>Every outcome in one vitest JSON report. Null when the file never appeared — the caller must
    /// bound its own wait (nothing here knows a deadline).</summary>
    public static IReadOnlyList<BuildTestOutcome>? ReadVitest(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            using var document = JsonDocument.Parse(stream);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("testResults", out var files)
                || files.ValueKind != JsonValueKind.Array)
                return null;
            var outcomes = new List<BuildTestOutcome>();
            foreach (var entry in files.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.Object))
            {
                var file = Text(entry, "name") ?? string.Empty;
                var asserts = entry.TryGetProperty("assertionResults", out var list) && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.Object).ToList()
                    : [];
                // A load error: the file produced no tests at all but did fail.
                if (asserts.Count == 0 && Text(entry, "status") == "failed")
                {
                    var message = Text(entry, "message");
                    outcomes.Add(new BuildTestOutcome(file, null, string.Empty, BuildTestOutcomeKind.LoadError, message is null ? null : TrxReport.Trim(message)));
                    continue;
                }
                foreach (var test in asserts)
                {
                    var status = Text(test, "status") switch
                    {
                        "passed" => BuildTestOutcomeKind.Passed,
                        "skipped" or "todo" => BuildTestOutcomeKind.Skipped,
                        _ => BuildTestOutcomeKind.Failed,
                    };
                    var message = test.TryGetProperty("failureMessages", out var messages)
                                  && messages.ValueKind == JsonValueKind.Array
                                  && messages.GetArrayLength() > 0
                                  && messages[0].ValueKind == JsonValueKind.String
                        ? TrxReport.Trim(messages[0].GetString()!)
                        : null;
                    outcomes.Add(new BuildTestOutcome(file, null, Text(test, "title") ?? string.Empty, status, message));
                }
            }
            return outcomes;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    // No definition seen (some non-mstest runner): the name's dotted prefix is the best remaining guess.
    private static string ClassFromName(string testName)
    {
        var paren = testName.IndexOf('(');
        var bare = paren < 0 ? testName : testName[..paren];
        var dot = bare.LastIndexOf('.');
        return dot > 0 ? bare[..dot] : bare;
    }
}
