using PriroTec.Conductor.Messages;
using Microsoft.AspNetCore.Http;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Koşu adımı uçları: bir koşunun adımlarını listeler ve adımları bir kanıt klasöründen içe alır.
/// </summary>
public static class ProbeStepEndpoints
{
    static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Bir koşu için mevcut adımlar. Koşuya bağlı saklanan adımlar varsa onlar döner;
    /// yoksa koşunun kanıt klasörlerinin etiketleriyle saklanan adımlar toplanır.
    /// </summary>
    public static IResult GetSteps(
        string id,
        IProbeRunStore runStore,
        IProbeRunStepStore stepStore)
    {
        var run = runStore.Get(id) ?? throw ProbeErrors.RunNotFound(id).ToException();

        var persisted = stepStore.ByRun(id);
        // Önce koşuya bağlı saklanan adımlar.
        if (persisted.Count > 0)
            return Results.Ok(ToView(id, persisted));

        var fromDisk = new List<ProbeRunStepRecord>();
        foreach (var dir in ProbeDiskReads.EvidenceDirs(run))
            fromDisk.AddRange(stepStore.BySet(ProbeRunStepMapper.SetLabelOf(dir)));
        return Results.Ok(ToView(id, fromDisk));
    }

    /// <summary>
    /// Bir kanıt klasörünü tara, satırları <see cref="ProbeRunStepRecord"/> olarak kaydet.
    /// Aynı adım tekrar içe alındığında üzerine yazar.
    /// </summary>
    public static IResult PostImport(
        ImportStepsBody body,
        IProbeRunStore runStore,
        IProbeRunStepStore stepStore,
        ProbeImportRoots roots)
    {
        if (string.IsNullOrWhiteSpace(body.RunSetDir))
            throw ProbeRejection.Invalid(
                "probe.step.run.set.required",
                ConductorMessages.Text("probe.step.run.set.required")).ToException();

        // Köklerin dışındaki her yol elenir.
        if (!roots.Contains(body.RunSetDir))
            throw ProbeRejection.Invalid(
                "probe.step.run.set.outside.root",
                ConductorMessages.Text("probe.step.run.set.outside.root",
                    ("roots", roots.Describe()),
                    ("setting", ProbeImportRoots.FirstSettingEnvName),
                    ("file", roots.DescribeSettingFile()))).ToException();
        if (!System.IO.Directory.Exists(body.RunSetDir))
            throw ProbeRejection.NotFound(
                "probe.step.run.set.not.found",
                ConductorMessages.Text("probe.step.run.set.not.found",
                    ("path", body.RunSetDir)), new { path = body.RunSetDir }).ToException();

        var axis = string.IsNullOrWhiteSpace(body.Axis)
            ? "kabiliyet/review"
            : MeasurementAxisIds.Normalize(body.Axis);
        var runId = string.IsNullOrWhiteSpace(body.RunId) ? null : body.RunId.Trim();
        if (runId is not null && runStore.Get(runId) is null)
            throw ProbeErrors.RunNotFound(runId).ToException();

        var records = ProbeRunStepMapper.FromRunSet(
            axis, body.RunSetDir, runId, DateTimeOffset.UtcNow);
        if (records.Count == 0)
            throw ProbeRejection.Invalid(
                "probe.step.empty",
                ConductorMessages.Text("probe.step.empty",
                    ("path", body.RunSetDir), ("axis", axis))).ToException();

        var written = stepStore.Upsert(records);
        return Results.Ok(new ImportStepsReport(
            ProbeRunStepMapper.SetLabelOf(body.RunSetDir), axis, records.Count, written, runId));
    }

    static ProbeRunStepsView ToView(string runId, IReadOnlyList<ProbeRunStepRecord> steps)
    {
        return new ProbeRunStepsView(
            runId,
            [.. steps.Select(s => new ProbeStepView(
                s.SetLabel, s.Axis, s.StepId, s.Repeat, s.Expected, s.Got,
                s.Outcome, s.Reason, s.Seconds, s.EvidencePath, s.ReasonParts))]);
    }
}

/// <summary>İçe alma isteği: hangi adım klasöründen okunacak.</summary>
public sealed record ImportStepsBody(
    string RunSetDir,
    string? Axis = null,
    string? RunId = null);

/// <summary>İçe alma sonucu: kaç adım okundu, kaç tanesi kaydedildi.</summary>
public sealed record ImportStepsReport(
    string SetLabel,
    string Axis,
    int Read,
    int Written,
    string? RunId);

/// <summary>Bir koşunun adımları.</summary>
public sealed record ProbeRunStepsView(
    string RunId,
    IReadOnlyList<ProbeStepView> Steps);
