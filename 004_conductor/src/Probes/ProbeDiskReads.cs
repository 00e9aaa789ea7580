/*
 * Loads the probe scenarios and the setup recipe catalog, and reads evidence directories out of a
 * run record, turning read failures into coded errors. Scenario failures are rethrown as a single
 * scenario-unreadable error. Catalog failures are returned beside a null catalog instead of being
 * thrown. IsUnderAny and EvidenceDirs are independent helpers: one checks whether a path lies
 * inside given roots, the other lists the directory values stored in a run's evidence JSON.
 */
using System.Text.Json;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Orchestration.Cli;
using PriroTec.ProbeSuite.Orchestration.Code;
using PriroTec.ProbeSuite.Orchestration.Dispatch;
using PriroTec.ProbeSuite.Orchestration.Review;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes
{
    /// <summary>
    /// Turetim ve senaryo dosyalarini okuyan kucuk, kesin hata donusumlu yardimcilar.
    /// </summary>
    public static class ProbeDiskReads
    {
        /// <summary>
        /// TUM turetici senaryolari yukler. Okunamayan senaryo
        /// <c>ScenarioUnreadable</c> hatasi olarak atilir.
        /// </summary>
        public static (ReviewCliScenario Review, ReviewCaseScenario ReviewCase, CliTrapScenario Cli, DispatchScenario Dispatch, CodeTaskScenario CodeTask) LoadScenarios()
        {
            // Only failures that ExpectedFailures.IsExpected accepts are converted; any other
            // exception passes through unchanged.
            try
            {
                (ReviewCliScenario review, ReviewCaseScenario reviewCase) = ReviewCliScenario.LoadWithCases();
                // Loads run left to right, so the first one that throws stops the later ones from
                // loading.
                return (review, reviewCase, CliTrapScenario.Load(), DispatchScenario.Load(), CodeTaskScenario.Load());
            }
            catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
            {
                throw ProbeErrors.ScenarioUnreadable(ex.Message).ToException();
            }
        }

        /// <summary>
        /// Dayanim tarifi katalogu. Okunamazsa katalog yerine kodlu hata doner.
        /// </summary>
        public static (SetupRecipeCatalog? Catalog, CodedText? Error) LoadRecipeCatalog() => LoadRecipeCatalog(null);
        /// <summary>
        /// The path is passed straight to SetupRecipeCatalog.Load; the public overload passes null.
        /// </summary>
        internal static (SetupRecipeCatalog? Catalog, CodedText? Error) LoadRecipeCatalog(string? path)
        {
            try
            {
                return (SetupRecipeCatalog.Load(path), null);
            }
            catch (SetupRecipeCatalogException ex)
            {
                // The file, model and error details from the exception become named parameters of
                // the coded error.
                var p = new (string, object?)[] { ("file", ex.File), ("model", ex.Model), ("error", ex.Error) };
                return (null, CodedText.Of(ex.Code, ex.Message, p));
            }
        }

        /// <summary>
        /// Yol <paramref name="roots"/> altinda mi?
        /// </summary>
        public static bool IsUnderAny(string path, IReadOnlyList<string> roots)
        {
            string full;
            // Malformed or over-long paths count as not under any root, rather than throwing.
            try { full = Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
            // Each root gets exactly one trailing separator before the prefix test. For root
            // "/data/" the prefix is "/data/", so "/data/a" matches, but "/database" and "/data"
            // itself do not. Roots are not made absolute, and an empty list gives false.
            return roots.Any(root => full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }

        /// <summary>Evidence JSON'unda kayitli olan tum set dizinleri (herhangi bir eksen).</summary>
        public static IEnumerable<string> EvidenceDirs(ProbeRunRecord run)
        {
            // The method is lazy: parsing happens only when the result is enumerated, and blank
            // JSON yields nothing.
            if (string.IsNullOrWhiteSpace(run.EvidencePathsJson))
            {
                yield break;
            }
            Dictionary<string, string>? paths;
            try
            {
                // Malformed JSON, or a value that is not a string, ends the sequence empty instead
                // of failing the caller.
                paths = JsonSerializer.Deserialize<Dictionary<string, string>>(run.EvidencePathsJson, Json);
            }
            catch (JsonException)
            {
                yield break;
            }
            // A JSON literal null deserializes to null.
            if (paths is null)
            {
                yield break;
            }
            // Only the values are used; the axis keys are ignored, and blank values are skipped.
            foreach (string value in paths.Values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// A single options instance with web defaults is shared by every deserialize call.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    }
}
