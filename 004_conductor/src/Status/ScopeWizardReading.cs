using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Eslesen kayitlarin yollarini build grafigi ve cone ile eslestirir.
/// Bu bir GONDERIM DEGISTIRMEZ; yalniz aidiyet sorusunun kanitini kurar.
/// </summary>
public static class ScopeWizardReading
{
    /// <summary>
    /// Her eslesen kayit icin build grafigi + cone. Kok yoksa bos
    /// <see cref="Probe.Graph"/> doner - uydurma bir grafik degil.
    /// </summary>
    public static IReadOnlyList<Probe> Probes(
       IReadOnlyList<WorktreeScopeMatch> direct,
       IReadOnlyList<WorktreeScopeRecordSteps> steps,
       string? app)
    {
        var probes = new List<Probe>();
        foreach (var record in direct.Where(r =>
                    app is null
                   || string.Equals(WorktreeAreaKey.AppOf(r.App), app, StringComparison.OrdinalIgnoreCase)))
        {
            var claims = steps.FirstOrDefault(s =>
                   string.Equals(s.Record.App, record.App, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(s.Record.Scope, record.Scope, StringComparison.OrdinalIgnoreCase));
            var roots = claims?.Steps.SelectMany(s => s.Claim.Roots).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                   ?? [];
            foreach (var raw in record.Entry.Closure.Select(RepoPaths.Relative)
                        .Where(e => e.Length > 0))
            {
                var matched = roots.Where(r => RepoPaths.Covers(raw, r)).ToList();
                var projects = matched.Where(BuildStepGraph.IsProject).ToList();
                // Bir eslesme hem proje hem baska glob ise PROJE kazanir.
                probes.Add(new Probe(
                   record.Key,
                   raw,
                   matched.Count > 0,
                   [.. (projects.Count > 0 ? projects : matched)
                         .Order(StringComparer.OrdinalIgnoreCase)],
                   record.Entry.Cone));
            }
        }

        return probes;
    }

    public sealed record Probe(string Record, string Path, bool InGraph,
       IReadOnlyList<string> Graph, IReadOnlyList<string> Cone);
}
