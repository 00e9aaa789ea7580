/*
 * Proposes, applies and checks edits to the build steps of scope records in a manifest.
 * Suggestions passes each measured record to Propose, which offers to delete each step when more
 * than one exists, with its result worked out ahead of time, and to retarget a step to one of the
 * targets from Options. Write applies a chosen edit to manifest text: Locate finds the record, the
 * step at the stored index must still match, and then it is removed or retargeted. Outcome
 * measures the base and result texts and reports, per project, which step labels stop running.
 */
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Diagnostics;

namespace PriroTec.Conductor.Status;

public static class ScopeStepEdit
{
    /// <summary>
    /// Codes for the ScopeEditException thrown by Write: StepChanged when the record no longer
    /// matches what was measured, LastStep when the only step would be deleted.
    /// </summary>
    public const string StepChanged = "scope.step.changed";
    public const string LastStep = "scope.step.last";

    /// <summary>
    /// Only package.json files need their content, because Options reads them through tree.Read to
    /// look for the step's script.
    /// </summary>
    public static bool ReadsContent(string path) => IsPackageManifest(path);

    public static IReadOnlyList<ScopeSuggestion> Suggestions(
        string project, string checkoutPath, string manifest,
        IBuildTreeView tree, ScopeCodeAreas.Measured measured)
    {
        // With an unmeasured exploration or an unreadable file list there is nothing reliable to
        // offer, so the result is empty rather than partial.
        if (measured.Unmeasured != null || tree.Files is null)
            return []; // kesif olculemedi/agac okunamadi: oneri yok

        // Records that yield no edits are dropped, so each suggestion carries at least one edit
        // and is titled with its record key.
        return measured.Steps.Select(r => (Record: r, S: Propose(manifest, tree.Files, tree, r)))
            .Where(r => r.S.Count > 0)
            .Select(r =>
            {
                var kaydin = r.Record.Record;
                var baslik = kaydin.Key + ": build adimlari";
                return new ScopeSuggestion("build-adimi", project, checkoutPath,
                    baslik, r.S, null)
                {
                    Message = ScopeText.Of(
                        "scope.offer.area.steps", baslik, ("area", kaydin.Key)),
                };
            })
            .ToList();
    }

    // Her adim icin: kayitta birden fazla adim varsa adim-sil (sonucu onceden uygulanmis),
    // secilebilir hedef varsa adim-hedef.
    public static IReadOnlyList<ScopeEdit> Propose(string manifest, IReadOnlyList<string> files,
        IBuildTreeView tree, WorktreeScopeRecordSteps record)
    {
        var kayit = record.Record;
        var app = WorktreeAreaKey.AppOf(kayit.App);
        // Scope stays null for every edit built here, so RecordOf falls back to the App when Area
        // is missing.
        string scope = null;
        var cone = kayit.Entry.Cone;

        var edits = new List<ScopeEdit>();
        // The index is the step's position in record.Steps; Write checks it against the plan's
        // step list at the same position, so the two orders must agree.
        foreach (var (adim_kimligi, adim) in record.Steps.Select((s, i) => (i, s.Step)))
        {
            var adimRef = new ScopeStepRef(adim_kimligi, KindName(adim.Kind),
                RepoPaths.Relative(adim.Path), Name(adim));
            // Deletion is offered only when another step would remain, which mirrors the LastStep
            // rejection in Write.
            if (record.Steps.Count > 1)
            {
                var sil = new ScopeEdit("adim-sil", app, scope, null,
                    [], null, null, null,
                    adimRef,
                    null, kayit.App);
                // The delete result is applied right away with a null target, so the edit carries
                // its outcome before the user picks it.
                edits.Add(sil.WithApplied(ScopeEdits.Apply(manifest, sil, null)));
            }

            // A retarget edit is added only when at least one candidate other than the current
            // target exists.
            var secim = Options(files, tree, cone, adim);
            if (secim.Count > 0) edits.Add(new ScopeEdit("adim-hedef", app, scope, null,
                [new ScopeEditField("hedef", [], "secim-gerekli", secim, Basis(cone, adim),
                     false, null)],
                null, null, null, adimRef, null, kayit.App));
        }
        return edits;
    }

    /// <summary>
    /// Area wins when set; otherwise App and Scope are joined, so App "web" with a null Scope gives
    /// "web/".
    /// </summary>
    internal static string RecordOf(ScopeEdit edit)
        => edit.Area ?? edit.App + "/" + edit.Scope;

    // Onerilebilir hedefler: kaydin cone'u icindeki (cone yoksa tum agactaki) dosyalardan
    // adim turune uyanlar, mevcut hedef haric.
    public static IReadOnlyList<string> Options(
        IReadOnlyList<string> files, IBuildTreeView tree,
        IReadOnlyList<string> cone, BuildStepSpec step)
    {
        // The current target is made repo-relative so it compares on the same basis as the
        // candidates.
        var current = RepoPaths.Relative(step.Path);
        // An empty cone means the whole tree is eligible; otherwise a file must be covered by at
        // least one cone entry.
        var gorebildigi = files.Select(RepoPaths.Relative)
            .Where(f => cone.Count == 0 || cone.Any(c => RepoPaths.Covers(c, f)));
        // npm steps yield the parent directory of each package.json that declares the step's
        // script, EF steps yield project files, and every other kind yields step graph files.
        IEnumerable<string> candidate = step.Kind switch
        {
            BuildStepKind.NpmScript =>
                gorebildigi.Where(f => IsPackageManifest(f)
                    && HasScript(tree.Read(f), step.Script))
                       .Select(BuildStepGraph.Parent),
            BuildStepKind.EfPendingModelChanges =>
                gorebildigi.Where(BuildStepGraph.IsProject),
            _ => gorebildigi.Where(BuildStepGraph.IsGraphFile),
        };
        // Empty candidates and the current target are removed, then duplicates differing only in
        // case collapse and the rest is sorted case-insensitively.
        return candidate.Where(c => c.Length > 0 && !Same(c, current)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void Write(ScopeManifestText doc, ScopeEdit edit, string target)
    {
        // Without a step reference the edit cannot be tied to a position in the plan.
        var step = edit.Step ?? throw ScopeEdits.InputRejected("adim kimligi yok: olcumden gelmeli.");
        var (manifestTemplate, record, entry) = Locate(doc, edit);
        // A record found only by name, or with no plan, has no steps to edit, so it is reported as
        // changed since measurement.
        if (entry?.Plan is not { } plan)
            throw Changed(record + " dogrudan, planli kayit olarak yok", record, step, null);
        // The index must be in range and the step there must still have the same kind and path;
        // the message shows it 1-based, so index 0 reads as "1.".
        if (step.Index < 0 || step.Index >= plan.Steps.Count
            || !Matches(plan.Steps[step.Index], step))
            throw Changed($"{step.Index + 1}. adim {step.Name} degil (kayitta: {string.Join(", ", plan.Steps.Select(Name))})",
                record, step, plan.Steps.Select(Name).ToList());
        // A null target means delete, which is refused when it would leave the record with no
        // plan.
        if (target == null && plan.Steps.Count == 1)
            throw new ScopeEditException(LastStep, record + " kaydinin son adimi (" + step.Name
                + ") silinmez: kayit plansiz kalirdi (E7). Hedef degistirilebilir.");

        // A record with an explicit steps list is edited in place at its manifest path plus
        // "steps"; npm steps keep their target in "dir", the others in "target".
        if (entry is { Steps: { Count: > 0 } })
        {
            string[] project = [..manifestTemplate, "steps"];
            if (target == null)
            {
                doc.RemoveItem(project, step.Index);
                return;
            }
            doc.SetItemMember(project, step.Index,
                plan.Steps[step.Index].Kind == BuildStepKind.NpmScript
                    ? "dir" : "target",
                ScopeManifestText.Quote(target));
            return;
        }

        // Otherwise every build line is rebuilt; with plan [A:x, B:y] and index 1, deleting gives
        // only A:x, while retargeting to z gives A:x and B:z.
        var after = plan.Steps.Select((s, i) => (i, Line: ScopeEdits.DotnetStep(s.Label,
                i == step.Index && target != null ? target : s.Path)))
            .Where(s => target != null || s.i != step.Index)
            .Select(s => s.Line).ToList();
        ScopeEdits.ReplaceBuild(doc, manifestTemplate, after);
    }

    /// <summary>
    /// With no Area the entry is null, and with an Area missing from the loaded areas the path is
    /// just the area; in both cases Write rejects the edit.
    /// </summary>
    private static (string[] manifestTemplate, string record, WorktreeScopeEntry entry) Locate(ScopeManifestText doc, ScopeEdit edit)
    {
        var area = edit.Area;
        if (area is null) return ([], RecordOf(edit), null);
        if (!new WorktreeScopesFile("taban", doc.Text).LoadAreas().Areas.TryGetValue(area, out var ortak_kayit))
            return ([area], area, null);
        return ([ortak_kayit.Key], ortak_kayit.Key, ortak_kayit.Entry);
    }

    // Edit oncesi ve sonrasi manifestten proje basina kosan adimlar olculur; kaybolan
    // adimlar proje proje raporlanir.
    public static ScopeStepOutcome Outcome(string baseText, string resultText, ScopeEdit edit, IBuildTreeView tree)
    {
        var record = RecordOf(edit);
        // Without the file list no step graph can be measured, so the outcome is reported as
        // unmeasured.
        if (tree.Files is null)
            return Unmeasured("scope.outcome.step.tree.unmeasured",
                "serit agaci okunamadi (" + tree.FilesAbsence + ")", ("absence", tree.FilesAbsence));

        WorktreeScopeRecordSteps before, after;
        try
        {
            // Both texts are measured against the same tree, so any difference comes from the edit
            // alone; JSON errors and expected failures make the outcome unmeasured.
            before = Of(new WorktreeScopesFile("taban", baseText).StepCoverage(tree), edit);
            after = Of(new WorktreeScopesFile("sonuc", resultText).StepCoverage(tree), edit);
        }
        catch (Exception ex) when (ex is JsonException || ExpectedFailures.IsExpected(ex))
        {
            return Unmeasured("scope.outcome.step.graphs.unreadable",
                "adim graflari okunamadi (" + ex.Message + ")", ("error", ex.Message));
        }
        // A null side means the edit has no Area or its record was not found among the planned
        // records.
        if (before is null || after is null)
            return Unmeasured("scope.outcome.step.record.unplanned",
                record + " planli kayit olarak olculemedi", ("record", record));

        // A step whose graph claim is incomplete on either side makes any loss figure unreliable,
        // so those steps are listed and measurement stops.
        var eksik = before.Steps.Concat(after.Steps)
            .Where(s => !s.Claim.IsComplete)
            .Select(s => Name(s.Step))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (eksik.Count > 0)
            return Unmeasured("scope.outcome.step.graphs.incomplete",
                "grafi eksik adim var (" + string.Join(", ", eksik) + ")", ("steps", eksik));

        var now = Runs(after);
        // Losses are labels running before minus labels running after, per project; a project
        // absent afterwards loses them all, so before P {build, test} and after P {build} give P
        // [test].
        var losses = Runs(before)
            .Select(p => new ScopeStepLoss(p.Key,
                p.Value.Except(now.GetValueOrDefault(p.Key) ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase)
                    .Order(StringComparer.Ordinal).ToList()))
            .Where(l => l.Steps.Count > 0)
            .OrderBy(l => l.Project, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new ScopeStepOutcome(losses, null);
    }

    /// <summary>
    /// The empty loss list here does not mean nothing is lost; the message says the loss is
    /// unknown.
    /// </summary>
    private static ScopeStepOutcome Unmeasured(string code, string reason, params (string, object)[] parameters)
        => new([], ScopeText.Of(code, "kapsam kaybi OLCULEMEDI: " + reason
            + "; kosmayacak adim bilinmiyor, 'Uygula' kapali", parameters));

    private static WorktreeScopeRecordSteps Of(
        IReadOnlyList<WorktreeScopeRecordSteps> records, ScopeEdit edit)
    {
        var area = edit.Area;
        if (area is null) return null;
        // The record is matched by its App against the edit's Area, ignoring case; with no records
        // the result is null.
        return records?.FirstOrDefault(r => string.Equals(r.Record.App, area, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each step adds its label to every project it covers, and each surface project receives every
    /// step's label.
    /// </summary>
    private static Dictionary<string, HashSet<string>> Runs(WorktreeScopeRecordSteps record)
    {
        var runs = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        void Art(string project, string etiket)
        {
            if (!runs.TryGetValue(project, out var gercek))
                gercek = runs[project] = new(StringComparer.OrdinalIgnoreCase);
            gercek.Add(etiket);
        }
        foreach (var a in record.Steps) foreach (var p in a.Projects) Art(p, a.Step.Label);
        foreach (var p in record.SurfaceProjects) foreach (var a in record.Steps) Art(p, a.Step.Label);
        return runs;
    }

    /// <summary>
    /// Kind is compared by name and path after making both repo-relative, so an absolute and a
    /// relative path to the same file match.
    /// </summary>
    private static bool Matches(BuildStepSpec spec, ScopeStepRef step)
        => string.Equals(KindName(spec.Kind), step.Kind, StringComparison.OrdinalIgnoreCase)
            && Same(spec.Path, step.Target);

    /// <summary>
    /// Every kind not listed, including npm, maps to "npm-script".
    /// </summary>
    internal static string KindName(BuildStepKind kind) => kind switch
    {
        BuildStepKind.DotnetBuild => "dotnet-build",
        BuildStepKind.DotnetTest => "dotnet-test",
        BuildStepKind.EfPendingModelChanges => "ef-pending-model-changes",
        _ => "npm-script",
    };

    /// <summary>
    /// Builds the explanation shown with the target field, naming the area searched and the kind of
    /// candidates offered.
    /// </summary>
    private static string Basis(IReadOnlyList<string> cone, BuildStepSpec step)
    {
        var alan = cone.Count > 0
            ? "yazma alani (" + string.Join(", ", cone) + ")"
            : "tum agac (kayit cone tasimiyor)";
        var adaylar = step.Kind switch
        {
            BuildStepKind.NpmScript => "package.json'unda '" + step.Script + "' script'i olan dizinler",
            BuildStepKind.EfPendingModelChanges => "proje dosyalari",
            _ => ".slnx, .sln ve proje dosyalari",
        };
        return alan + " altindaki " + adaylar + " (HEAD agaci); mevcut hedef haric, serbest giris yok";
    }

    /// <summary>
    /// True only when the root is an object with a "scripts" object containing the name; null or
    /// malformed JSON gives false instead of throwing.
    /// </summary>
    private static bool HasScript(string json, string script)
    {
        if (json is null) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("scripts", out var scripts)
                && scripts.ValueKind == JsonValueKind.Object
                && scripts.TryGetProperty(script, out _);
        }
        catch (JsonException) { return false; }
    }

    private static bool IsPackageManifest(string path)
        => BuildStepGraph.FileName(path).Equals("package.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The index is reported 1-based, and the current step names are included when known so the
    /// message can show what the record holds now.
    /// </summary>
    private static ScopeEditException Changed(string detail, string record, ScopeStepRef step,
        IReadOnlyList<string> steps)
        => new(StepChanged, detail + ": kayit olcumden sonra degisti, sistem durumu yenilenir.",
            ("record", record), ("index", step.Index + 1), ("step", step.Name), ("steps", steps));

    /// <summary>
    /// "label:path" identifies a step in messages and is the key for removing duplicates in
    /// Outcome.
    /// </summary>
    private static string Name(BuildStepSpec step)
        => step.Label + ":" + step.Path;

    // yol esligi repo kokune gore (hem goreli hem mutlak adim patikalarina dayanikli)
    private static bool Same(string a, string b)
        => string.Equals(RepoPaths.Relative(a), RepoPaths.Relative(b), StringComparison.OrdinalIgnoreCase);
}
