/*
 * Turns wizard answers into edited manifest JSON text while leaving the rest of the file's text as
 * it is. ComposeApp lays out an app twice: once unanswered to measure it, then again with the
 * accepted root answers. It checks the answers against the decision subjects, builds one Area per
 * key, and edits the text through ScopeManifestText in a fixed order: stale keys, then areas, then
 * uses, then moved unowned prefixes. ComposeProject applies project-level choices to one text, and
 * ComposeSetup chains ComposeApp over every registry app, feeding each result text into the next.
 * Edit errors come back as a Composition with null Text and an Error, alongside any gates already
 * collected.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Sihirbaz kararlarini manifest metnine cevirir. Alan dokunusu yalniz key koku, uses ve
/// varsa steps secicilerine uygulanir; dosyanin geri kalani olduğu gibi kalir.
/// </summary>
[SuppressMessage("Maintainability", "MA0051", Justification = "Cozum ardışık alan dokunuslarıdır; parçalamak sırayı dağıtır.")]
public static partial class ScopeWizardComposer
{
    /// <summary>Bir uygulama icin cozum sonucu.</summary>
    /// <param name="Text">Yeni manifest metni; olcusuz baz veya reddedilen degisiklik varsa `null`.</param>
    /// <param name="Error">Kayit yazilmamasi gereken neden; yoksa `null`.</param>
    /// <param name="Produced">Manifestte yazilan anahtarlar.</param>
    /// <param name="Reads">Okuma satirlari.</param>
    /// <param name="Removed">Manifestten cikarilan kayitlar.</param>
    public sealed record Composition(
        string? Text,
        ScopeText? Error,
        IReadOnlyList<string>? Produced = null,
        ScopeWizardPreviewReads? Reads = null,
        IReadOnlyList<string>? Removed = null);

    /// <summary>Bir uygulama cozumunun sonucu, engelleri ve kokle gelen adim sorulari.</summary>
    public sealed record AppComposition(
        Composition Result,
        IReadOnlyList<ScopeApplyBlocker> Gates,
        IReadOnlyList<ScopeAppWizardStepQuestion>? Steps = null);

    /// <summary>
    /// The manifest kind name that BuildPlan.KindNames maps to BuildStepKind.NpmScript. Single
    /// throws during type initialization unless exactly one entry has that value, so every member
    /// of this class depends on that table being one-to-one for npm scripts.
    /// </summary>
    private static readonly string NpmKind = BuildPlan.KindNames
        .Single(k => k.Value == BuildStepKind.NpmScript).Key;

    /// <summary>Taban manifestin okunmus alanlari ve ham uye degerleri.</summary>
    private sealed partial record Basis(WorktreeAreaMap Areas, IReadOnlyDictionary<string, JsonElement> Raw, WorktreeScopesFile? File)
    {
        /// <summary>
        /// A blank base text yields an empty area map, an empty raw map and a null File, so every
        /// key is then treated as new. Otherwise the same text is read twice: WorktreeScopesFile
        /// loads the areas, and a JsonDocument collects the raw top-level members.
        /// </summary>
        public static Basis Of(string baseText)
        {
            if (string.IsNullOrWhiteSpace(baseText))
            {
                return new(WorktreeAreaMap.Empty, new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase), null);
            }

            // This is built before the try, so anything its constructor throws is not turned into
            // a ScopeEditException here.
            var reader = new WorktreeScopesFile("taban", baseText);
            try
            {
                // Case-insensitive keys let lookups find a record whatever casing the file uses;
                // with duplicate names differing only in case, the later member wins.
                var raw = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                using var document = JsonDocument.Parse(baseText);
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // Clone is needed because the document is disposed when the method returns,
                    // which would invalidate the elements stored in Raw.
                    raw[property.Name] = property.Value.Clone();
                }

                return new(reader.LoadAreas(), raw, reader);
            }
            catch (JsonException error)
            {
                // JSON parse failures become the wizard's own edit error code, so ComposeApp and
                // ComposeProject report them as an Error instead of letting them escape.
                throw new ScopeEditException(
                    "scope.wizard.edit.invalid",
                    "taban manifest okunamadi: " + error.Message,
                    ("error", error.Message));
            }
        }

        /// <summary>
        /// Returns the spelling the base text actually uses, or null if the key is absent. For
        /// example, a request for "Web" finds an existing "web", and edits then target "web" so no
        /// second record is created.
        /// </summary>
        public string? KeyOf(string key) => Raw.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A key counts as an area record when the loaded area map knows it, or when its raw record
        /// carries a uses field. Write replaces any other value under that key with a full new
        /// record.
        /// </summary>
        public bool IsAreaRecord(string key) => Areas.Areas.ContainsKey(key) || HasField(key, "uses");

        /// <summary>
        /// Only uses whose Origin is "uses" count as already written. WriteUses compares the wanted
        /// list against these to decide whether the uses array must be rewritten.
        /// </summary>
        public IReadOnlyList<WorktreeAreaUse> Written(string app) =>
            [.. Areas.UsesOf(app).Where(u => u.Origin == "uses")];
    }

    /// <summary>Bir anahtar icin yazilacak alan kaydi.</summary>
    private sealed class Area(string key)
    {
        public string Key { get; } = key;
        /// <summary>
        /// ComposeApp adds exactly one path here, the key's root, and Write emits it as the cone
        /// array.
        /// </summary>
        public List<string> Cone { get; } = [];
        /// <summary>
        /// Filled with read paths whose state is "kanitli", or "kanitsiz" when the answer (or the
        /// row's default) keeps them. Empty means Write drops any closure member.
        /// </summary>
        public List<string> Closure { get; } = [];
        /// <summary>
        /// Desired steps in measured order. Each step carries raw manifest text when a matching
        /// entry already exists.
        /// </summary>
        public List<Step> Steps { get; } = [];
        public WorktreeAreaSharing? Sharing { get; set; }
        public List<WorktreeScopeUngatedPath> Ungated { get; } = [];
    }

    private sealed record Use(string Area, IReadOnlyList<string> DefaultFor)
    {
        /// <summary>
        /// With no defaultFor scopes, the use is written as a bare quoted area name. Otherwise it
        /// is an object with area and defaultFor members. For example, Use("api", []) gives "api",
        /// and Use("api", ["dev"]) gives an object naming api with defaultFor dev.
        /// </summary>
        public string Json => DefaultFor.Count == 0
            ? ScopeManifestText.Quote(Area)
            : $"{{ {ScopeManifestText.Quote("area")}: {ScopeManifestText.Quote(Area)}, " +
              $"{ScopeManifestText.Quote("defaultFor")}: {ScopeManifestText.Array(DefaultFor.Select(ScopeManifestText.Quote))} }}";

        /// <summary>
        /// Matches when the area names are equal ignoring case and the defaultFor sets are equal
        /// ignoring order, case and duplicates. ["dev","ci"] and ["CI","dev"] are therefore the
        /// same use.
        /// </summary>
        public bool Same(WorktreeAreaUse other) => string.Equals(Area, other.Area, StringComparison.OrdinalIgnoreCase)
            && new HashSet<string>(DefaultFor, StringComparer.OrdinalIgnoreCase).SetEquals(other.DefaultFor);
    }

    private const string HostField = "host";
    private const string ReporterField = "reporter";
    /// <summary>
    /// Used as the kind label in unknown-answer errors about setup answers.
    /// </summary>
    private const string Setup = "kurulum";
    /// <summary>
    /// The member name that marks an unowned prefix for materialization. Matching against existing
    /// spelling happens through MemberName.
    /// </summary>
    private const string Materialize = "materialize";

    /// <summary>Bir derleme adimi; varsa manifestteki ham metni tasir.</summary>
    private sealed record Step(string Kind, string Target, string? Script, string? Raw = null, string? Reporter = null, string? Host = null)
    {
        /// <summary>Tur, hedef, script ve host ile ayni adim; reporter karsilastirilmaz.</summary>
        public bool Same(Step other) =>
            string.Equals(Kind, other.Kind, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Target, other.Target, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Script ?? "", other.Script ?? "", StringComparison.Ordinal)
            && string.Equals(Host, other.Host, StringComparison.Ordinal);

        /// <summary>
        /// Raw text wins whenever a matching manifest entry exists, so member order, extra members
        /// and formatting of that entry survive. Generated text is used only for steps new to the
        /// manifest or coming from a legacy build string.
        /// </summary>
        public string Json => Raw ?? Generated;

        /// <summary>
        /// Npm steps write kind, dir and script, plus reporter when one is set. Other kinds go
        /// through ScopeEdits.DotnetStep unless a host is set, in which case an object with kind,
        /// target and host is written. A reporter is emitted only for the npm kind.
        /// </summary>
        private string Generated => Kind == NpmKind
            ? $"{{ \"kind\": {ScopeManifestText.Quote(NpmKind)}, \"dir\": {ScopeManifestText.Quote(Target)}, \"script\": {ScopeManifestText.Quote(Script!)}" +
              (Reporter is null ? "" : ", \"reporter\": " + ScopeManifestText.Quote(Reporter)) + " }"
            : Host is null
                ? ScopeEdits.DotnetStep(Kind, Target)
                : $"{{ \"kind\": {ScopeManifestText.Quote(Kind)}, \"target\": {ScopeManifestText.Quote(Target)}, " +
                  $"\"{HostField}\": {ScopeManifestText.Quote(Host)} }}";
    }

    /// <summary>
    /// Reads a manifest steps item into a Step for comparison, or returns null for a non-object
    /// item or one without a string kind. Callers drop the nulls. The reporter is not read here,
    /// which matches Same ignoring it.
    /// </summary>
    private static Step? Parse(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object
            || Member(item, "kind") is not { ValueKind: JsonValueKind.String } kinds)
        {
            return null;
        }

        // target takes precedence over dir. If target exists but is not a string, dir is not
        // consulted and the target is "". For example, {"target": 5, "dir": "web"} yields "".
        var target = (Member(item, "target") ?? Member(item, "dir")) is { ValueKind: JsonValueKind.String } dir
            ? RepoPaths.Relative(dir.GetString())
            : "";
        // Kind is trimmed and lowercased the same way StepId treats answers, so " Dotnet-Build "
        // in the file matches a measured "dotnet-build".
        var kind = kinds.GetString()!.Trim().ToLowerInvariant();
        return new(
            kind,
            target,
            Member(item, "script") is { ValueKind: JsonValueKind.String } s ? s.GetString()!.Trim() : null,
            null,
            null,
            Member(item, HostField) is { ValueKind: JsonValueKind.String } host
                ? ScopeAppWizard.HostOf(host.GetString())
                : null);
    }

    /// <summary>
    /// Trims both sides and ignores case. Two nulls are equal, but null and "" are not, because
    /// null?.Trim() stays null.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns whitespace-only or null into null, so blank label, about, gate or area answers count
    /// as absent.
    /// </summary>
    private static string? Trimmed(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Normalizes a user-supplied path and rejects it when blank, rooted, empty after
    /// normalization, or containing any ".." segment. For example, "/web" and "web/../x" both
    /// throw, while "web/" returns the normalized form. The error carries a null key param that
    /// RefusedRoots overwrites with the real key.
    /// </summary>
    private static string Relative(string? value, string field)
    {
        var path = RepoPaths.Relative(value ?? "");
        if (string.IsNullOrWhiteSpace(value)
            || Path.IsPathRooted(value.Trim())
            || path.Length == 0
            || path.Split('/').Contains(".."))
        {
            throw new ScopeEditException(
                "scope.wizard.edit.path",
                field + ": '" + value + "' repo-relative olmali ve repo disina cikmamali.",
                ("field", field), ("value", value), ("key", null));
        }

        return path;
    }

    /// <summary>
    /// Olculen adimi istenen reporter ile kurar; manifestte ayni adimin ham metni varsa o korunur.
    /// </summary>
    private static Step Desired(
        ScopeAppWizardRequest request,
        string key,
        ScopeAppWizardStep row,
        IReadOnlyList<(Step Step, string Raw)> raws)
    {
        // A non-blank reporter answer is passed through ScopeAppWizardReporters.Valid for the
        // row's kind. Without an answer, the measured row's reporter is used.
        var reporter = Choice(request, key, row)?.Reporter is { } chosen && !string.IsNullOrWhiteSpace(chosen)
            ? ScopeAppWizardReporters.Valid(row.Kind, chosen)
            : row.Reporter;
        // The observed step is built from the measured row, with the reporter mapped to its
        // manifest form by ScopeAppWizardReporters.Manifest.
        var observed = new Step(row.Kind, row.Target, row.Script, null,
            ScopeAppWizardReporters.Manifest(row.Kind, reporter), row.Host);
        // Finds existing raw text for the same step. Same ignores reporter, so an entry whose
        // reporter differs still matches.
        var raw = RawOf(raws, observed);
        // For npm steps, the raw text is passed through WithReporter so the reporter reflects the
        // current choice while the other members keep their text. For other kinds, the raw text is
        // reused unchanged.
        return observed with { Raw = raw is not null && observed.Kind == NpmKind ? WithReporter(raw, observed.Reporter) : raw };
    }

    /// <summary>
    /// Secilen rapor manifeste yazilmadan dogrulanir; gecersizse gecerli secenekler hataya yazilir.
    /// </summary>
    private static void ValidateReporter(ScopeAppWizardStepChoice step)
    {
        // A blank reporter means the answer makes no reporter choice, so there is nothing to
        // validate.
        if (string.IsNullOrWhiteSpace(step.Reporter))
        {
            return;
        }

        // The kind is normalized the same way as in StepId, so the check uses the kind the step
        // matches under.
        var kind = step.Kind?.Trim().ToLowerInvariant() ?? "";
        if (ScopeAppWizardReporters.Valid(kind, step.Reporter) is not null)
        {
            return;
        }

        // The valid options go into both the message and the "valid" param. An empty list produces
        // the variant saying this kind carries no reporter.
        var valid = ScopeAppWizardReporters.Options(kind).ToList();
        var target = RepoPaths.Relative(step.Target ?? "");
        var message = valid.Count == 0
            ? $"{step.Key}: '{step.Reporter.Trim()}' {kind} {target} adiminin test raporu bicimi degil " +
              "(gecerli: yok; tur raporlayici tasimaz)."
            : $"{step.Key}: '{step.Reporter.Trim()}' {kind} {target} adiminin test raporu bicimi degil " +
              $"(gecerli: {string.Join(", ", valid)}).";
        throw new ScopeEditException("scope.wizard.step.reporter", message,
            ("key", step.Key), ("kind", kind), ("target", target),
            ("script", string.IsNullOrWhiteSpace(step.Script) ? null : step.Script.Trim()),
            (ReporterField, step.Reporter.Trim()), ("valid", valid));
    }

    /// <summary>
    /// Ham adimin reporter alanini istenen degere getirir; diger uyeler ham metinleriyle korunur.
    /// </summary>
    private static string WithReporter(string raw, string? reporter)
    {
        // Returns the raw text untouched when the current reporter (trimmed) already equals the
        // wanted one ignoring case. This includes both being null, and it keeps the entry's
        // formatting.
        using var document = JsonDocument.Parse(raw);
        var current = Trimmed(Member(document.RootElement, ReporterField) is { ValueKind: JsonValueKind.String } c ? c.GetString() : null);
        if (string.Equals(current, reporter, StringComparison.OrdinalIgnoreCase))
        {
            return raw;
        }

        // Otherwise the object is rebuilt on one line. Non-reporter members keep their raw value
        // text, the first reporter member is replaced in place with its spelling kept, and any
        // later reporter members are dropped.
        var members = new List<string>();
        var wrote = false;
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!string.Equals(property.Name, ReporterField, StringComparison.OrdinalIgnoreCase))
            {
                members.Add(ScopeManifestText.Quote(property.Name) + ": " + property.Value.GetRawText());
            }
            else if (reporter is not null && !wrote)
            {
                members.Add(ScopeManifestText.Quote(property.Name) + ": " + ScopeManifestText.Quote(reporter));
                wrote = true;
            }
        }

        // No reporter member was found, so the wanted one is appended last. For example, an entry
        // with kind, dir and script gains a trailing reporter member.
        if (reporter is not null && !wrote)
        {
            members.Add("\"reporter\": " + ScopeManifestText.Quote(reporter));
        }

        // A null reporter reaches here with every reporter member removed, since the else-branch
        // never adds one.
        return "{ " + string.Join(", ", members) + " }";
    }

    internal static ScopeApplyBlocker Blocked(ScopeAppWizardBlocker blocker)
    {
        // The blocker's text is wrapped into a scope.wizard.blocked code. Its subject and goto are
        // then placed ahead of the params produced by the wrapping.
        var cleaned = ScopeApplyBlockers.Wrapping("scope.wizard.blocked", "reason", blocker.Text, ["app", "area", "key"]);
        return ScopeApplyBlocker.Of(cleaned.Code, cleaned.Detail, [("subject", blocker.Subject), ("goto", blocker.Goto), .. cleaned.Params.Select(p => (p.Key, p.Value))]);
    }

    /// <summary>Bir uygulamanin sihirbaz kararlarini manifest metnine yazar.</summary>
    public static AppComposition ComposeApp(
        ScopeAppWizardRequest request,
        ScopeAppWizard.Input input,
        IReadOnlyDictionary<(string, string), ScopeAppWizard.Evidence> evidence)
    {
        // Gates live outside the try so that the catch blocks can still return the blockers
        // gathered before a failure.
        var gates = new List<ScopeApplyBlocker>();
        IReadOnlyList<ScopeAppWizardStepQuestion>? questions = null;
        try
        {
            // The first layout uses no root answers and no uses. It measures what the wizard can
            // see unaided, and an unmeasured app stops the whole composition.
            var measured = ScopeAppWizard.Lay(input, null, null);
            if (measured.Unmeasured is { } unmeasured)
            {
                throw new ScopeEditException(unmeasured.Code, unmeasured.Text, [.. unmeasured.Params.Select(p => (p.Key, p.Value))]);
            }

            // Root answers that fail validation become gates keyed by the measured key's spelling.
            // Answers for unknown keys, or for keys that already have a root, throw instead.
            var refused = RefusedRoots(request, measured, input.Tree);
            gates.AddRange(refused.Values);
            // The second layout receives only root answers whose trimmed key was not refused,
            // together with the requested uses. Later steps all read from this layout.
            var layout = ScopeAppWizard.Lay(
                input,
                (request.Roots ?? []).Where(r => !refused.ContainsKey(r.Key?.Trim() ?? "")).ToList(),
                request.Uses);
            questions = RootStepQuestions(request, measured, layout);
            // Each key's reads become rows, using evidence looked up by (key, path). Reads with no
            // evidence get the dictionary's default value.
            var rows = layout.Keys.ToDictionary(
                k => k.Key,
                k => k.Reads.Select(r => ScopeAppWizard.Row(r, evidence.GetValueOrDefault((r.Key, r.Path)))).ToList(),
                StringComparer.OrdinalIgnoreCase);
            // Subjects are the decision rows the request must answer. They are derived from the
            // answered layout, so a newly rooted key contributes its own rows.
            var subjects = ScopeAppWizard.Subjects(layout, layout.Keys
                .Select(k => new ScopeAppWizardArea(k.Key, k.Root, [], k.Steps, rows[k.Key], k.Ungated, [], null))
                .ToList());
            var unanswered = subjects.Where(s => !Answered(s, request)).Select(s => s.Id).ToList();
            // Answers that match no subject throw here, before the unanswered gate is added, so an
            // unknown answer outranks missing ones.
            Unknowns(request, subjects, layout, refused.Keys);
            // Unanswered subjects only add a gate. Composition continues, so the caller still gets
            // text together with the reason it must not be saved.
            if (unanswered.Count > 0)
            {
                gates.Add(ScopeApplyBlocker.Of(
                    "scope.wizard.unanswered",
                    $"{input.App}: {unanswered.Count} karar satiri cevapsiz; tum karar satirlari cevapli olmali.",
                    ("subjects", unanswered)));
            }

            gates.AddRange(layout.Blockers.Select(Blocked));
            // A non-refused key that still has no root cannot be written at all, so this is a hard
            // error rather than a gate. Refused keys are skipped because their gate already
            // explains the problem.
            if (layout.Keys.FirstOrDefault(k => k.Root.Path is null && !refused.ContainsKey(k.Key)) is { } open)
            {
                throw new ScopeEditException(
                    "scope.wizard.unanswered",
                    open.Key + ": kok olculemedi ve cevapsiz; kayit yazilamaz.",
                    ("subjects", new List<string> { open.Key }));
            }

            var basis = Basis.Of(input.Text);
            var areas = new Dictionary<string, Area>(StringComparer.OrdinalIgnoreCase);
            // Refused keys get no Area. The check above guarantees every remaining key has a root
            // path, so the null-forgiving Root.Path! holds.
            foreach (var key in layout.Keys.Where(k => !refused.ContainsKey(k.Key)))
            {
                var area = areas[key.Key] = new Area(key.Key) { Sharing = key.Area?.Sharing };
                area.Cone.Add(key.Root.Path!);
                area.Closure.AddRange(rows[key.Key]
                    .Where(r => r.State == "kanitli" || (r.State == "kanitsiz" && Keep(request, key.Key, r)))
                    .Select(r => r.Path));
                // Raw steps come from the base text, so Desired can reuse an existing entry's
                // exact text.
                var raws = RawSteps(basis, key);
                var accepted = key.Steps.Where(s => Accept(request, key.Key, s)).ToList();
                // If no step is accepted but at least one removable step was declined, the area
                // would be left with no steps, so this throws. A key that never had steps passes
                // and is written without a steps member.
                if (accepted.Count == 0 && key.Steps.Any(s => s.Removable && !Accept(request, key.Key, s)))
                {
                    throw new ScopeEditException(
                        "scope.wizard.step.last",
                        key.Key + ": alanin son adimi kaldirilamaz; adimsiz alan yazilmaz.",
                        ("key", key.Key));
                }

                area.Steps.AddRange(accepted.Select(s => Desired(request, key.Key, s, raws)));
                area.Ungated.AddRange(key.Ungated.Select(u => new WorktreeScopeUngatedPath(u.Prefix, u.Gate)));
            }

            // Only this app's uses are written. Other apps' uses in the manifest are never
            // visited.
            var uses = new Dictionary<string, List<Use>>(StringComparer.OrdinalIgnoreCase)
            {
                [input.App] = Uses(request, layout),
            };
            var stale = layout.Stale.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Ungated prefixes flagged as moved are collected here and later dropped from
            // $unowned.
            var moved = layout.Keys.SelectMany(k => k.Ungated.Where(u => u.Moved)).Select(u => u.Prefix).ToList();
            var doc = new ScopeManifestText(input.Text);
            // Stale keys are removed before areas are written, so a key that is both stale and
            // wanted is written fresh afterwards. Uses are written after the areas so that their
            // object check sees the new records.
            Remove(doc, basis, stale);
            foreach (var area in areas.Values)
            {
                Write(doc, area, basis);
            }

            WriteUses(doc, basis, uses);
            foreach (var prefix in moved)
            {
                RemoveUnowned(doc, prefix);
            }

            // Only a blank base text is reformatted with Indented. An existing file keeps the
            // formatting that doc produced.
            var text = string.IsNullOrWhiteSpace(input.Text) ? Indented(doc.Text) : doc.Text;
            return new AppComposition(
                new Composition(text, null, [.. areas.Keys], null, [.. layout.Stale, .. moved.Select(p => "$unowned " + p)]),
                gates,
                questions);
        }
        catch (ScopeEditException error)
        {
            // Text is null here, so the caller must not save. The gates and questions collected so
            // far are still returned.
            return new AppComposition(new Composition(null, new ScopeText(error.Code, error.Params, error.Message)), gates, questions);
        }
        catch (Exception error) when (error is JsonException or ContentFormatException)
        {
            return new AppComposition(
                new Composition(null, ScopeText.Of(
                    "scope.wizard.edit.invalid",
                    "set manifeste yazilamadi: " + error.Message,
                    ("error", error.Message))),
                gates,
                questions);
        }
    }

    /// <summary>Olcumde koku olmayan, cevapla koku bulunan anahtarlarin catisan adimlari soru olarak doner.</summary>
    private static IReadOnlyList<ScopeAppWizardStepQuestion> RootStepQuestions(
        ScopeAppWizardRequest request,
        ScopeAppWizard.Layout measured,
        ScopeAppWizard.Layout layout)
    {
        // Keys with no root in the unanswered measurement are "open". Only open keys that gained a
        // root through an answer produce step questions, and only for steps that have a conflict.
        var open = measured.Keys
            .Where(k => k.Root.Path is null)
            .Select(k => k.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each question carries the request's current Accept for that step, or null when it is
        // unanswered.
        return [.. layout.Keys
            .Where(k => open.Contains(k.Key) && k.Root.Path is not null)
            .SelectMany(k => k.Steps.Where(s => s.Conflict is not null)
                .Select(s => new ScopeAppWizardStepQuestion(
                    k.Key, s.Kind, s.Target, s.Script, s.Current, s.Preselected, s.Conflict,
                    Choice(request, k.Key, s)?.Accept, s.Reporter, s.Host)))];
    }

    /// <summary>Anahtarin manifestteki steps dizisinden okunabilen adimlar ve ham metinleri.</summary>
    private static IReadOnlyList<(Step Step, string Raw)> RawSteps(Basis basis, ScopeAppWizard.KeyLayout key)
    {
        var arrays = new List<JsonElement>();
        // Uses the base text's spelling of the key. A missing key or a non-array steps member
        // yields no raw steps.
        if (basis.KeyOf(key.Key) is { } name
            && Member(basis.Raw[name], "steps") is { ValueKind: JsonValueKind.Array } steps)
        {
            arrays.Add(steps);
        }

        // Items that Parse rejects are dropped. The kept pairs carry each item's full raw JSON for
        // reuse.
        return [.. arrays
            .SelectMany(s => s.EnumerateArray())
            .Select(item => (Step: Parse(item), Raw: item.GetRawText()))
            .Where(x => x.Step is not null)
            .Select(x => (x.Step!, x.Raw))];
    }

    /// <summary>Ayni adimin ham metinlerinden en cok uye tasiyani.</summary>
    private static string? RawOf(IReadOnlyList<(Step Step, string Raw)> raws, Step step) =>
        raws.Where(r => r.Step.Same(step))
            .OrderByDescending(r =>
            {
                using var document = JsonDocument.Parse(r.Raw);
                return document.RootElement.EnumerateObject().Count();
            })
            .Select(r => r.Raw)
            .FirstOrDefault();

    /// <summary>Gecersiz kok cevaplarini anahtar bazinda engel olarak toplar; bilinmeyen cevap hata verir.</summary>
    private static Dictionary<string, ScopeApplyBlocker> RefusedRoots(
        ScopeAppWizardRequest request,
        ScopeAppWizard.Layout measured,
        IBuildTreeView tree)
    {
        // Each root answer must name a measured key, trimmed and ignoring case, whose root was not
        // measured. Answering a key that already has a root is treated as an unknown answer.
        var refused = new Dictionary<string, ScopeApplyBlocker>(StringComparer.OrdinalIgnoreCase);
        foreach (var choice in request.Roots ?? [])
        {
            var entry = measured.Keys.FirstOrDefault(k => Same(k.Key, choice.Key))
                ?? throw UnknownAnswer("kok", choice.Key);
            if (entry.Root.Path is not null)
            {
                throw UnknownAnswer("kok", choice.Key);
            }

            try
            {
                ValidateRoot(entry.Key, choice.Root, measured, tree);
            }
            catch (ScopeEditException error)
            {
                // The error's params are copied and "key" is set to the measured spelling,
                // overwriting the null key param that Relative or ValidateRoot put there.
                refused[entry.Key] = new(error.Code, new Dictionary<string, object?>(error.Params, StringComparer.Ordinal)
                    { ["key"] = entry.Key }, error.Message);
            }
        }

        return refused;
    }

    private static void ValidateRoot(
        string key,
        string answer,
        ScopeAppWizard.Layout measured,
        IBuildTreeView tree)
    {
        // Relative throws for blank, rooted or escaping paths. That error is caught by
        // RefusedRoots and becomes a gate.
        var root = Relative(answer, "root");
        // The root must be among ScopeAppWizard.TreeDirs of the tree. The message describes these
        // as HEAD directories that hold files.
        if (!ScopeAppWizard.TreeDirs(tree).Contains(root))
        {
            throw new ScopeEditException(
                "scope.wizard.root.invalid",
                key + ": " + root + " HEAD agacinda dosya tasiyan bir dizin degil.",
                ("key", key), ("root", root), ("reason", "tree"), ("other", null));
        }

        // A root already taken by another app is refused, and that app's name is passed as the
        // "other" param.
        if (measured.Taken.FirstOrDefault(t => Same(t.Path, root)).App is { } taken)
        {
            throw new ScopeEditException(
                "scope.wizard.root.invalid",
                $"{key}: {root} '{taken}' uygulamasinin koku.",
                ("key", key), ("root", root), ("reason", "taken"), ("other", taken));
        }
    }

    /// <summary>
    /// Subject ids are matched per kind: kok by key, okuma by key plus "\n" plus normalized path
    /// (for example "web\nsrc/lib"), adim by StepId, and varsayilan by scope. Any other kind counts
    /// as unanswered.
    /// </summary>
    private static bool Answered(ScopeWizardSubject subject, ScopeAppWizardRequest request) => subject.Kind switch
    {
        "kok" => (request.Roots ?? []).Any(r => Same(r.Key, subject.Id)),
        "okuma" => (request.Reads ?? []).Any(r => Same(r.Key + "\n" + RepoPaths.Relative(r.Path ?? ""), subject.Id)),
        "adim" => (request.Steps ?? []).Any(s => Same(StepId(s), subject.Id)),
        "varsayilan" => (request.Defaults ?? []).Any(d => Same(d.Scope, subject.Id)),
        _ => false,
    };

    /// <summary>
    /// Olcumde karsiligi olmayan cevaplar reddedilir; reddedilen koklere ait satirlar atlanir.
    /// </summary>
    private static void Unknowns(
        ScopeAppWizardRequest request,
        IReadOnlyList<ScopeWizardSubject> subjects,
        ScopeAppWizard.Layout layout,
        IEnumerable<string> refused)
    {
        // Read and step answers under refused keys are skipped, since those keys produce no
        // subjects in the answered layout. Default answers are always checked.
        var skipped = refused.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var u in (request.Reads ?? []).Where(r => !skipped.Contains(r.Key?.Trim() ?? "")))
        {
            if (!subjects.Any(s => s.Kind == "okuma" && Same(s.Id, u.Key + "\n" + RepoPaths.Relative(u.Path ?? ""))))
            {
                throw UnknownAnswer("okuma", u.Key + " " + u.Path);
            }
        }

        foreach (var choice in (request.Steps ?? []).Where(s => !skipped.Contains(s.Key?.Trim() ?? "")))
        {
            // A step answer is known if it matches a step subject, or if it names a removable step
            // of any key. This lets a removable step that was never raised as a question still be
            // declined.
            if (!subjects.Any(s => s.Kind == "adim" && Same(s.Id, StepId(choice))) && !AppendToend(StepId(choice)))
            {
                // The newlines inside the step id are turned into spaces so the error message
                // stays on one line.
                throw UnknownAnswer("adim", StepId(choice).Replace('\n', ' '));
            }

            // Gecersiz rapor adim eklenmeden reddedilir.
            ValidateReporter(choice);
        }

        // A default answer must name a scope the layout asks about, and an area among that
        // question's candidates. For example, dev -> api fails when api is not a candidate for
        // dev.
        foreach (var choice in request.Defaults ?? [])
        {
            var question = layout.Defaults.FirstOrDefault(d => Same(d.Scope, choice.Scope));
            if (question is null || !question.Candidates.Contains(choice.Area, StringComparer.OrdinalIgnoreCase))
            {
                throw UnknownAnswer("varsayilan", choice.Scope + " -> " + choice.Area);
            }
        }

        bool AppendToend(string id) => layout.Keys.Any(k =>
            k.Steps.Any(s => s.Removable && Same(ScopeAppWizard.StepId(k.Key, s), id)));
    }

    /// <summary>
    /// The first answer with a matching step id wins, so later duplicates are ignored.
    /// </summary>
    private static ScopeAppWizardStepChoice? Choice(ScopeAppWizardRequest request, string key, ScopeAppWizardStep step) =>
        (request.Steps ?? []).FirstOrDefault(s => Same(StepId(s), ScopeAppWizard.StepId(key, step)));

    /// <summary>
    /// Normalizes an answer the way Parse normalizes manifest items (trimmed lowercase kind,
    /// relative target, blank script as null) before building the id. The host is passed through as
    /// given.
    /// </summary>
    private static string StepId(ScopeAppWizardStepChoice s) => ScopeAppWizard.StepId(
        s.Key,
        s.Kind?.Trim().ToLowerInvariant() ?? "",
        RepoPaths.Relative(s.Target ?? ""),
        string.IsNullOrWhiteSpace(s.Script) ? null : s.Script.Trim(),
        s.Host);

    /// <summary>
    /// A read answer for the same key and normalized path overrides the row's default Keep. With no
    /// answer, row.Keep decides.
    /// </summary>
    private static bool Keep(ScopeAppWizardRequest request, string key, ScopeAppWizardRead row) =>
        (request.Reads ?? []).FirstOrDefault(r => Same(r.Key, key)
            && Same(RepoPaths.Relative(r.Path ?? ""), row.Path))?.Keep
        ?? row.Keep;

    /// <summary>
    /// An explicit Accept answer wins. Otherwise the step's Preselected flag decides.
    /// </summary>
    private static bool Accept(ScopeAppWizardRequest request, string key, ScopeAppWizardStep step) =>
        Choice(request, key, step)?.Accept ?? step.Preselected;

    /// <summary>
    /// For each layout use, defaultFor is built from the default answers pointing at its area. For
    /// "uses"-origin entries, it also includes existing scopes not asked about in this run. For
    /// example, if dev is asked and existing scopes are [dev, ci], and dev is answered to another
    /// area, the result is [ci].
    /// </summary>
    private static List<Use> Uses(ScopeAppWizardRequest request, ScopeAppWizard.Layout layout)
    {
        var asked = layout.Defaults.Select(d => d.Scope).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return [.. layout.Uses.Select(u => new Use(
            u.Area,
            [.. (request.Defaults ?? []).Where(d => Same(d.Area, u.Area)).Select(d => d.Scope)
                .Concat(u.Origin == "uses" ? u.Scopes.Where(s => !asked.Contains(s)) : Enumerable.Empty<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase)]))];
    }

    /// <summary>
    /// Returns the exception rather than throwing, so callers can use it in both throw statements
    /// and ?? throw expressions.
    /// </summary>
    private static ScopeEditException UnknownAnswer(string kind, string subject) => new(
        "scope.wizard.answer.unknown",
        kind + " " + subject + ": olcumde boyle bir karar satiri yok; sihirbazi yeniden olc.",
        ("kind", kind), ("subject", subject));

    /// <summary>Proje kararlarini metne yazar; ham alan, yazilan alan ve baseText metinden bir kez okunur.</summary>
    public static Composition ComposeProject(ScopeProjectWizardRequest request, ScopeProjectWizard.Input input)
    {
        try
        {
            // Project edits need a measured registry. The failure text, if any, is put in both the
            // message and the params.
            if (input.Registry is not { Measured: true } measured)
            {
                throw new ScopeEditException(
                    "scope.wizard.unmeasured",
                    request.Project + ": registry okunamadi (" + input.Registry?.Failure + "); proje kararlari yazilamaz",
                    ("what", "registry"), ("subject", request.Project), ("error", input.Registry?.Failure));
            }

            // Setup answers belong to ComposeSetup. Any setup answer here is reported as unknown,
            // naming the first app.
            if (request.Setup is { Count: > 0 } planned)
            {
                throw UnknownAnswer(Setup, planned[0].App);
            }

            // Decisions are checked against the base text read once. Edits accumulate only in doc,
            // so later choices do not see earlier edits through basis.
            var basis = Basis.Of(input.Text);
            var doc = new ScopeManifestText(input.Text);
            var dropped = new List<string>();

            // Only areas listed by ScopeProjectWizard.Shared can be answered. KeyOf is expected to
            // find them because they come from the same base text.
            var shared = ScopeProjectWizard.Shared(basis.Areas);
            foreach (var choice in request.Shared ?? [])
            {
                var row = shared.FirstOrDefault(s => Same(s.Area, choice.Area))
                    ?? throw UnknownAnswer("paylasilan", choice.Area);
                var key = basis.KeyOf(row.Area)!;
                var existing = basis.Areas.Areas[row.Area].Sharing;
                // Shared with a blank label and blank about keeps any existing sharing (or Plain,
                // meaning true). Shared with text builds a new sharing from label and about. Not
                // shared means null.
                var wanted = choice.Shared
                    ? Trimmed(choice.Label) is null && Trimmed(choice.About) is null
                        ? existing ?? WorktreeAreaSharing.Plain
                        : new WorktreeAreaSharing(Trimmed(choice.Label), Trimmed(choice.About))
                    : null;
                var member = MemberName(basis.Raw[key], "shared");
                // The member is written only when the wanted sharing differs from the existing
                // one, and removed only when a shared member exists, so unchanged areas keep their
                // text.
                if (wanted is not null && existing != wanted)
                {
                    doc.SetMember([key], member, SharingJson(wanted));
                }
                else if (wanted is null && Member(basis.Raw[key], "shared") is not null)
                {
                    doc.RemoveMember([key], member);
                }
            }

            var rootFiles = ScopeProjectWizard.RootFiles(input);
            // When declaring, each undeclared root path gets the requested gate, or the default
            // gate for a file or a directory when no gate is given.
            if (request.RootFiles is { Declare: true } declare)
            {
                var gate = Trimmed(declare.Gate);
                foreach (var path in rootFiles.Undeclared)
                {
                    WriteUnowned(doc, path.Path, gate ?? ScopeProjectWizardRootFilesChoice.DefaultGateFor(path.IsDirectory));
                }
            }

            WriteMaterialize(doc, input.File?.Unowned() ?? [], input.Tree, request.Unowned ?? []);

            WriteCodeDirs(doc, basis, rootFiles.Code, request.CodeDirs ?? []);

            var unregistered = ScopeProjectWizard.Unregistered(basis.Areas, measured);
            // Removal answers drop the whole top-level record if doc still has it. Only keys
            // actually removed are reported in Removed.
            foreach (var choice in (request.Unregistered ?? []).Where(c => c.Remove))
            {
                var row = unregistered.FirstOrDefault(u => Same(u.Key, choice.Key))
                    ?? throw UnknownAnswer("panelde-yok", choice.Key);
                var key = basis.KeyOf(row.Key);
                if (key is not null && doc.Has(key))
                {
                    doc.RemoveMember([], key);
                    dropped.Add(row.Key);
                }
            }

            // Answers that keep a key write nothing, but they must still name a listed key.
            foreach (var choice in (request.Unregistered ?? []).Where(c => !c.Remove))
            {
                if (!unregistered.Any(u => Same(u.Key, choice.Key)))
                {
                    throw UnknownAnswer("panelde-yok", choice.Key);
                }
            }

            return new(doc.Text, null, null, null, dropped);
        }
        catch (ScopeEditException error)
        {
            return new(null, new(error.Code, error.Params, error.Message));
        }
        catch (Exception error) when (error is JsonException or ContentFormatException)
        {
            return new(null, ScopeText.Of(
                "scope.wizard.edit.invalid",
                "set manifeste yazilamadi: " + error.Message,
                ("error", error.Message)));
        }
    }

    /// <summary>
    /// Only prefixes the request mentions are touched. Each one must already be declared in the
    /// file's unowned list and must be a directory prefix.
    /// </summary>
    private static void WriteMaterialize(
        ScopeManifestText doc,
        IReadOnlyList<WorktreeScopeUnownedDeclaration> declared,
        IBuildTreeView tree,
        IReadOnlyList<ScopeProjectWizardUnownedChoice> choices)
    {
        // Secilmeyen kaydin materialize alanina dokunulmaz.
        foreach (var choice in choices)
        {
            var path = RepoPaths.Relative(choice.Path ?? "");
            var row = declared.FirstOrDefault(d => Same(d.Prefix, path))
                ?? throw UnknownAnswer("sahipsiz-dizin", choice.Path ?? "");
            if (!ScopeProjectWizard.IsUnownedDirectory(row, tree))
            {
                throw new ScopeEditException(
                    "scope.wizard.unowned.file",
                    row.Prefix + " bir dosya anahtari; her-seride-indir yalniz dizin onekinde gecerli.",
                    ("path", row.Prefix));
            }

            // An unchanged flag writes nothing, and a prefix missing from doc's $unowned is
            // skipped silently.
            if (row.Materialize == choice.Materialize)
            {
                continue;
            }

            if (UnownedEntry(doc, row.Prefix) is not (var key, var value))
            {
                continue;
            }

            var path_ = new[] { "$unowned", key };
            var field = MemberName(value, Materialize);
            // Turning the flag off removes the materialize member. Turning it on sets it to true.
            if (!choice.Materialize)
            {
                doc.RemoveMember(path_, field);
            }
            else
            {
                doc.SetMember(path_, field, "true");
                if (!row.IsDirectory)
                {
                    // A declaration that is not written as a directory is renamed with a trailing
                    // slash, keeping its value text. For example, "tools" becomes "tools/".
                    doc.ReplaceMember(["$unowned"], key, key.TrimEnd() + "/", doc.Raw(path_));
                }
            }
        }
    }

    private static void WriteCodeDirs(
        ScopeManifestText doc,
        Basis basis,
        IReadOnlyList<ScopeProjectWizardCodeDir> rows,
        IReadOnlyList<ScopeProjectWizardCodeDirChoice> choices)
    {
        foreach (var choice in choices)
        {
            // Each answer must name a listed code directory, compared after path normalization.
            var row = rows.FirstOrDefault(r => Same(r.Path, RepoPaths.Relative(choice.Path ?? "")))
                ?? throw UnknownAnswer("kod-dizini", choice.Path ?? "");
            var assign = Trimmed(choice.Area);
            // No area means the directory is declared unowned, with the answered gate or a fixed
            // default gate text.
            if (assign is null)
            {
                WriteUnowned(doc, row.Path, Trimmed(choice.Gate)
                    ?? "otomatik kapi yok, bilerek: sahipsiz kod dizini (proje sihirbazi)");
                continue;
            }

            // The target area must exist in the area map, have a raw record and have a cone
            // member. Otherwise the answer is treated as unknown.
            if (!basis.Areas.Areas.ContainsKey(assign)
                || basis.KeyOf(assign) is not { } key
                || Member(basis.Raw[key], "cone") is not { } cone)
            {
                throw UnknownAnswer("kod-dizini", row.Path + " -> " + assign);
            }

            // Only string cone entries are kept. A non-array cone contributes nothing, and
            // WritePaths then rewrites the cone as just the new path.
            var paths = cone.ValueKind == JsonValueKind.Array
                ? cone.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => RepoPaths.Relative(e.GetString())).ToList()
                : [];
            // The directory is appended to the area's cone. WritePaths keeps the existing order
            // and skips the write if the path is already present.
            WritePaths(doc, [key], MemberName(basis.Raw[key], "cone"), cone, [.. paths, row.Path]);

            // Bilerek materialize edilmis sahipsiz kayit korunur.
            if (UnownedEntry(doc, row.Path) is (_, var flag)
                && Member(flag, Materialize) is { ValueKind: JsonValueKind.True })
            {
                continue;
            }

            // Once the directory belongs to an area, its unowned entry is removed, unless the
            // unowned entry was marked materialize true, which the check above preserves.
            RemoveUnowned(doc, row.Path);
        }
    }

    /// <summary>Kurulum kararlarini kayitli her uygulama icin sirayla metne yazar.</summary>
    public static AppComposition ComposeSetup(ScopeProjectWizardRequest request, ScopeProjectWizard.Input input)
    {
        // Gates from every composed app accumulate here and are returned even when a later app
        // fails.
        var gates = new List<ScopeApplyBlocker>();
        try
        {
            if (input.Registry is not { Measured: true } measured)
            {
                throw new ScopeEditException(
                    "scope.wizard.unmeasured",
                    request.Project + ": registry okunamadi (" + input.Registry?.Failure + "); kurulum yazilamaz",
                    ("what", "registry"), ("subject", request.Project), ("error", input.Registry?.Failure));
            }

            // Proje duzeyi kararlar kurulumla birlikte kabul edilmez.
            if (request.Shared is { Count: > 0 } sharing)
            {
                throw UnknownAnswer("paylasilan", sharing[0].Area);
            }

            if (request.RootFiles is not null)
            {
                throw UnknownAnswer("repo-koku", "repo-koku");
            }

            if (request.CodeDirs is { Count: > 0 } code)
            {
                throw UnknownAnswer("kod-dizini", code[0].Path ?? "");
            }

            if (request.Unregistered is { Count: > 0 } departed)
            {
                throw UnknownAnswer("panelde-yok", departed[0].Key);
            }

            if (request.Unowned is { Count: > 0 } unowned)
            {
                throw UnknownAnswer("sahipsiz-dizin", unowned[0].Path ?? "");
            }

            var apps = ScopeProjectWizard.RegistryApps(measured);
            // All setup answers are checked against the registry app list before any app is
            // composed.
            foreach (var choice in request.Setup ?? [])
            {
                if (!apps.Contains(choice.App?.Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    throw UnknownAnswer(Setup, choice.App ?? "");
                }
            }

            var text = input.Text;
            var produced = new List<string>();
            // Apps are composed in registry order, and each app is laid out against the text the
            // previous app produced. An app with no plan is still composed, with no answers.
            foreach (var app in apps)
            {
                var plan = (request.Setup ?? []).FirstOrDefault(c => Same(c.App, app));
                var appInput = ScopeProjectWizard.AppInput(input, app, text);
                // Answers consist of the plan's roots, the plan's steps, and synthesized choices
                // for conflicting steps of newly rooted keys. These extra choices keep the steps
                // of such keys from being left unanswered.
                var answers = new ScopeAppWizardRequest(
                    request.Project, app, plan?.Roots,
                    null,
                    [.. (plan?.Steps ?? []), .. RootSteps(appInput, plan)],
                    null, null, null, null, null);
                var composed = ComposeApp(answers, appInput, ScopeProjectWizard.NoEvidence);
                gates.AddRange(composed.Gates);
                if (composed.Result.Text is not { } next)
                {
                    // The first app without text stops the setup and returns that app's result,
                    // with the gates gathered up to this point.
                    return new AppComposition(composed.Result, gates);
                }

                text = next;
                produced.AddRange(composed.Result.Produced ?? []);
            }

            // Produced collects the keys written for every app. Removed is empty because setup
            // reports no removals.
            return new AppComposition(new Composition(text, null, produced, null, []), gates);
        }
        catch (ScopeEditException error)
        {
            return new AppComposition(new Composition(null, new ScopeText(error.Code, error.Params, error.Message)), gates);
        }
    }

    /// <summary>
    /// Kurulumda koku yeni verilen anahtarlarin catisan adimlari, cevaplanmamissa onerilen secimle eklenir.
    /// </summary>
    private static IEnumerable<ScopeAppWizardStepChoice> RootSteps(ScopeAppWizard.Input input, ScopeProjectWizardSetupChoice? choice)
    {
        // Without root answers no key gains a root, so there is nothing to add.
        if (choice?.Roots is not { Count: > 0 })
        {
            return [];
        }

        // Keys without a measured root are open. The second layout with the plan's roots then
        // shows which of them gained a root and which conflicting steps came with it.
        var open = ScopeAppWizard.Lay(input, null, null).Keys
            .Where(k => k.Root.Path is null)
            .Select(k => k.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var answered = (choice.Steps ?? []).Select(StepId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each unanswered conflicting step is answered with its own Preselected value as Accept.
        // Steps the plan already answered, matched by StepId, are left alone.
        return [.. ScopeAppWizard.Lay(input, choice.Roots, null).Keys
            .Where(k => open.Contains(k.Key))
            .SelectMany(k => k.Steps.Where(s => s.Conflict is not null)
                .Select(s => new ScopeAppWizardStepChoice(k.Key, s.Kind, s.Target, s.Script, s.Preselected, Host: s.Host)))
            .Where(s => !answered.Contains(StepId(s)))];
    }

    private static void Remove(ScopeManifestText doc, Basis basis, IReadOnlySet<string> areas)
    {
        // Stale keys that are absent from the base text are dropped by the OfType filter after
        // KeyOf, so they are never edited.
        foreach (var area in areas.Select(basis.KeyOf).OfType<string>())
        {
            var record = Lists(basis, area);
            // A record with a uses field loses only its area members, and only those present in
            // both the base text and doc.
            if (record)
            {
                foreach (var member in new[] { "cone", "closure", "build", "steps", "ungated", "shared" })
                {
                    var name = MemberName(basis.Raw[area], member);
                    if (Member(basis.Raw[area], member) is not null && doc.Has(area, name))
                    {
                        doc.RemoveMember([area], name);
                    }
                }
            }

            // The whole key is removed when it is an object and either it has no uses field or
            // stripping its area members left it empty.
            if (doc.KindOf(area) is JsonTokenType.StartObject && (!record || IsEmpty(doc, area)))
            {
                doc.RemoveMember([], area);
            }
        }
    }

    /// <summary>uses tasiyan kayit yalniz alan uyelerini kaybeder; bosalirsa silinir.</summary>
    private static bool Lists(Basis basis, string key) => basis.HasField(key, "uses");

    /// <summary>
    /// Sharing with neither label nor about is written as true. Otherwise an object is written with
    /// whichever of label and about are set.
    /// </summary>
    private static string SharingJson(WorktreeAreaSharing sharing)
    {
        if (sharing is { Label: null, About: null })
        {
            return "true";
        }

        var members = new List<string>();
        if (sharing.Label is { } label)
        {
            members.Add(ScopeManifestText.Quote("label") + ": " + ScopeManifestText.Quote(label));
        }

        if (sharing.About is { } about)
        {
            members.Add(ScopeManifestText.Quote("about") + ": " + ScopeManifestText.Quote(about));
        }

        return "{ " + string.Join(", ", members) + " }";
    }

    private static void Write(ScopeManifestText doc, Area area, Basis basis)
    {
        var key = basis.KeyOf(area.Key);
        // A new full record is written when the key is absent, is not an area record, or is not an
        // object in doc. An existing value of another shape under that key is replaced.
        if (key is null || !basis.IsAreaRecord(key) || doc.KindOf(key) is not JsonTokenType.StartObject)
        {
            // The cone is always written. Closure, steps, ungated and shared are added only when
            // they have content.
            var members = new List<string> { "\"cone\": " + Paths(area.Cone) };
            if (area.Closure.Count > 0)
            {
                members.Add("\"closure\": " + Paths(area.Closure));
            }

            if (area.Steps.Count > 0)
            {
                members.Add("\"steps\": [ " + string.Join(", ", area.Steps.Select(s => s.Json)) + " ]");
            }

            if (area.Ungated.Count > 0)
            {
                members.Add("\"ungated\": " + UngatedJson(area.Ungated));
            }

            if (area.Sharing is not null)
            {
                members.Add("\"shared\": " + SharingJson(area.Sharing));
            }

            // The base text's spelling of the key is kept when the key exists.
            doc.SetMember([], key ?? area.Key, "{ " + string.Join(", ", members) + " }");
            return;
        }

        var value = basis.Raw[key];
        var at = new[] { key };
        // Otherwise the record is edited member by member, reusing the existing member spelling,
        // so unrelated members and text are left alone.
        WritePaths(doc, at, MemberName(value, "cone"), Member(value, "cone"), area.Cone);
        // An empty closure removes the member rather than writing an empty array.
        if (area.Closure.Count == 0)
        {
            if (Member(value, "closure") is not null)
            {
                doc.RemoveMember(at, MemberName(value, "closure"));
            }
        }
        else
        {
            WritePaths(doc, at, MemberName(value, "closure"), Member(value, "closure"), area.Closure);
        }

        WritePlan(doc, at, value, area.Steps);
        WriteUngated(doc, at, value, area.Ungated);
        var sharingField = MemberName(value, "shared");
        // Sharing is compared as a value: a shared member of true reads as Plain, and a non-true,
        // non-object value reads as null.
        var sharing = Member(value, "shared") is { } flag ? SharingOf(flag) : null;
        if (area.Sharing is not null && sharing != area.Sharing)
        {
            doc.SetMember(at, sharingField, SharingJson(area.Sharing));
        }
        else if (area.Sharing is null && Member(value, "shared") is not null)
        {
            doc.RemoveMember(at, sharingField);
        }
    }

    /// <summary>Ayni onek ve kapi kumesi yeniden yazilmaz; bos liste alani kaldirir.</summary>
    private static void WriteUngated(ScopeManifestText doc, string[] at, JsonElement value, IReadOnlyList<WorktreeScopeUngatedPath> wanted)
    {
        // Existing ungated entries are read as normalized prefix and trimmed gate pairs. A
        // non-object member is treated as absent.
        var field = MemberName(value, "ungated");
        var current = Member(value, "ungated") is { ValueKind: JsonValueKind.Object } ug
            ? ug.EnumerateObject()
                .Select(p => (Prefix: RepoPaths.Relative(p.Name), Gate: Member(p.Value, "gate") is { ValueKind: JsonValueKind.String } g ? g.GetString()?.Trim() : null))
                .ToList()
            : null;
        // The entries are the same when counts match and each wanted prefix has an entry with that
        // prefix (ignoring case) and the exact same gate.
        var same = current is not null && current.Count == wanted.Count
            && wanted.All(w => current.Any(c =>
                string.Equals(c.Prefix, w.Prefix, StringComparison.OrdinalIgnoreCase) && c.Gate == w.Gate));

        // Empty wanted removes the field if doc has it. A differing set rewrites the whole ungated
        // object.
        if (wanted.Count == 0)
        {
            if (doc.Has([.. at, field]))
            {
                doc.RemoveMember(at, field);
            }
        }
        else if (!same)
        {
            doc.SetMember(at, field, UngatedJson(wanted));
        }
    }

    private static string UngatedJson(IEnumerable<WorktreeScopeUngatedPath> paths) =>
        "{ " + string.Join(", ", paths.Select(p => ScopeManifestText.Quote(p.Prefix) + ": { \"gate\": " + ScopeManifestText.Quote(p.Gate) + " }")) + " }";

    private static void RemoveUnowned(ScopeManifestText doc, string prefix)
    {
        // A missing $unowned, a non-object value, or no matching prefix leaves doc untouched.
        if (!doc.Has("$unowned"))
        {
            return;
        }

        using (var document = JsonDocument.Parse(doc.Raw("$unowned")!))
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // Names are compared after normalization ignoring case. The original spelling is used
            // for removal.
            var member = document.RootElement.EnumerateObject().Select(p => p.Name)
                .FirstOrDefault(n => string.Equals(RepoPaths.Relative(n), prefix, StringComparison.OrdinalIgnoreCase));
            if (member is null)
            {
                return;
            }

            doc.RemoveMember(["$unowned"], member);
        }

        // The whole $unowned member is removed once its last entry is gone.
        if (IsEmpty(doc, "$unowned"))
        {
            doc.RemoveMember([], "$unowned");
        }
    }

    /// <summary>
    /// true maps to Plain. An object maps to trimmed label and about strings. Any other value,
    /// false included, means no sharing.
    /// </summary>
    private static WorktreeAreaSharing? SharingOf(JsonElement flag) => flag.ValueKind switch
    {
        JsonValueKind.True => WorktreeAreaSharing.Plain,
        JsonValueKind.Object =>
            new WorktreeAreaSharing(
                Member(flag, "label") is { ValueKind: JsonValueKind.String } label ? Trimmed(label.GetString()) : null,
                Member(flag, "about") is { ValueKind: JsonValueKind.String } about ? Trimmed(about.GetString()) : null),
        _ => null,
    };

    private static void WriteUses(ScopeManifestText doc, Basis basis, Dictionary<string, List<Use>> uses)
    {
        // Apps are visited in case-insensitive key order, and the base text's spelling of each key
        // is used when present.
        foreach (var (area, list) in uses.OrderBy(r => r.Key, StringComparer.OrdinalIgnoreCase))
        {
            var key = basis.KeyOf(area) ?? area;
            var written = basis.Written(area);
            // The uses array is rewritten when the count differs from the written uses, when any
            // wanted use has no equal written use, when the key is not an object in doc, or when
            // wanted uses exist but doc has no uses field.
            if (written.Count != list.Count || !list.All(u => written.Any(u.Same))
                || doc.KindOf(key) is not (JsonTokenType.StartObject)
                || (list.Count != 0 && !doc.Has(key, MemberNameIn(doc, key, "uses"))))
            {
                // The field name is read from the current doc, since a record written earlier in
                // this composition may already hold it.
                var field = doc.KindOf(key) is JsonTokenType.StartObject
                    ? MemberNameIn(doc, key, "uses") : "uses";
                var array = ScopeManifestText.Array(list.Select(u => u.Json));
                // An empty list removes the uses field. For a key that is not an object, the
                // uses-only record is set under that key, which replaces any value already there.
                if (list.Count == 0)
                {
                    if (doc.KindOf(key) is JsonTokenType.StartObject && doc.Has(key, field))
                    {
                        doc.RemoveMember([key], field);
                    }
                }
                else if (doc.KindOf(key) is JsonTokenType.StartObject)
                {
                    doc.SetMember([key], field, array);
                }
                else
                {
                    doc.SetMember([], key, $"{{ {ScopeManifestText.Quote("uses")}: {array} }}");
                }
            }

            // A record left with no members after this is removed entirely.
            if (doc.KindOf(key) is JsonTokenType.StartObject && IsEmpty(doc, key))
            {
                doc.RemoveMember([], key);
            }
        }
    }

    /// <summary>Ayni yol kumesi yeniden yazilmaz; mevcut sira korunur, yeni yollar sona eklenir.</summary>
    private static void WritePaths(ScopeManifestText doc, string[] at, string member, JsonElement? current, IReadOnlyList<string> wanted)
    {
        // The current paths are normalized. Non-string entries become null, which prevents the
        // early return below.
        var kept = current is { ValueKind: JsonValueKind.Array } c
            ? c.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String
                ? RepoPaths.Relative(e.GetString())
                : null).ToList()
            : null;
        // The member is not rewritten when every entry is a string and the path set equals the
        // wanted set ignoring case and order.
        if (kept is not null
            && kept.All(p => p is not null)
            && kept.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(wanted))
        {
            return;
        }

        // Existing paths that are still wanted keep their order, taking the wanted spelling, with
        // no duplicates. Wanted paths not yet present are appended. For example, current [b, a, c]
        // and wanted [a, b, d] give [b, a, d].
        var keptWanted = (kept ?? [])
            .OfType<string>()
            .Select(p => wanted.FirstOrDefault(w => string.Equals(w, p, StringComparison.OrdinalIgnoreCase)))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        doc.SetMember(at, member, Paths([.. keptWanted, .. wanted.Where(w => !keptWanted.Contains(w, StringComparer.OrdinalIgnoreCase))]));
    }

    private static void WritePlan(ScopeManifestText doc, string[] at, JsonElement value, IReadOnlyList<Step> steps)
    {
        // Current steps come from a non-empty steps array. Failing that, a legacy build string
        // expands to a dotnet-build and a dotnet-test step with no raw text. Otherwise the list is
        // empty.
        List<(Step? Step, string? Raw)> raw = Member(value, "steps") is { ValueKind: JsonValueKind.Array } current && current.GetArrayLength() > 0
            ? [.. current.EnumerateArray().Select(i => (Step: Parse(i), Raw: (string?)i.GetRawText()))]
            : Member(value, "build") is { ValueKind: JsonValueKind.String } build
                ? [
                    (new Step("dotnet-build", RepoPaths.Relative(build.GetString()), null), null),
                    (new Step("dotnet-test", RepoPaths.Relative(build.GetString()), null), null),
                ]
                : [];
        // The steps are left alone when both sides match one-to-one under Same and no wanted step
        // is protected. Same ignores reporter, so a reporter change only shows up through
        // Protected.
        if (raw.Count == steps.Count
            && raw.All(r => r.Step is { } s && steps.Any(s.Same))
            && steps.All(s => raw.Any(r => r.Step is { } p && p.Same(s)))
            && !steps.Any(s => Protected(s)))
        {
            return;
        }

        var member = MemberName(value, "steps");
        var builds = MemberName(value, "build");
        var hasBuild = doc.Has([.. at, builds]);
        // No wanted steps removes both steps and build.
        if (steps.Count == 0)
        {
            if (doc.Has([.. at, member]))
            {
                doc.RemoveMember(at, member);
            }

            if (hasBuild)
            {
                doc.RemoveMember(at, builds);
            }

            return;
        }

        // Existing entries still wanted keep their position, each matched once. A protected wanted
        // step contributes its new raw text instead of the old entry.
        var kept = new List<(Step? Step, string? Raw)>();
        foreach (var (step, rawItem) in raw)
        {
            if (step is { } observed && steps.FirstOrDefault(observed.Same) is { } wanted
                && !kept.Any(k => k.Step!.Same(observed)))
            {
                kept.Add((observed, Protected(wanted) ? wanted.Raw : rawItem));
            }
        }

        // Entries without raw text, such as expanded build steps, fall back to their generated
        // Json. New steps are appended after the kept ones.
        var items = kept.Select(k => k.Raw ?? k.Step!.Json)
            .Concat(steps.Where(s => !kept.Any(k => k.Step!.Same(s))).Select(s => s.Json))
            .ToList();
        var indent = doc.IndentOf(at);
        // Without a known indent the array is written on one line. Otherwise each item goes on its
        // own line, indented two spaces past the member's indent.
        var array = indent is null
            ? "[ " + string.Join(", ", items) + " ]"
            : $"[{doc.Newline}{string.Join("," + doc.Newline, items.Select(i => indent + "  " + i))}{doc.Newline}{indent}]";
        if (doc.Has([.. at, member]))
        {
            doc.SetMember(at, member, array);
            if (hasBuild)
            {
                doc.RemoveMember(at, builds);
            }

            return;
        }

        // A legacy build member is replaced by steps in place. With neither member present, steps
        // is simply set.
        if (hasBuild)
        {
            doc.ReplaceMember(at, builds, "steps", array);
        }
        else
        {
            doc.SetMember(at, "steps", array);
        }

        // A wanted step is protected when it carries raw text matching no existing item. This is
        // the case when WithReporter rewrote it, so its new text must be written.
        bool Protected(Step step) => step.Raw is { } wantedRaw && !raw.Any(r => r.Raw == wantedRaw);
    }

    private static void WriteUnowned(ScopeManifestText doc, string path, string gate)
    {
        var gateValue = "{ \"gate\": " + ScopeManifestText.Quote(gate) + " }";
        // A missing $unowned is created holding just this path.
        if (!doc.Has("$unowned"))
        {
            doc.SetMember([], "$unowned", $"{{ {ScopeManifestText.Quote(path)}: {gateValue} }}");
            return;
        }

        if (UnownedEntry(doc, path) is not (var name, var value))
        {
            doc.SetMember(["$unowned"], path, gateValue);
            return;
        }

        // An entry that is not an object is replaced by a gate object. An entry already holding
        // the same trimmed gate is left as is.
        if (value.ValueKind != JsonValueKind.Object)
        {
            doc.SetMember(["$unowned"], name, gateValue);
            return;
        }

        if (Member(value, "gate") is { ValueKind: JsonValueKind.String } g && g.GetString()?.Trim() == gate)
        {
            return;
        }

        // Only the gate member is set, using its existing spelling, so other members of the entry
        // survive.
        doc.SetMember(["$unowned", name], MemberName(value, "gate"), ScopeManifestText.Quote(gate));
    }

    private static (string Name, JsonElement Value)? UnownedEntry(ScopeManifestText doc, string prefix)
    {
        if (doc.Raw("$unowned") is not { } raw)
        {
            return null;
        }

        using var document = JsonDocument.Parse(raw);
        // Returns the first entry whose normalized name equals the prefix ignoring case, with its
        // original name. The value is cloned because the document is disposed on return. Null
        // means no $unowned, a non-object value, or no match.
        return document.RootElement.ValueKind != JsonValueKind.Object ? null : document.RootElement.EnumerateObject()
            .Where(p => string.Equals(RepoPaths.Relative(p.Name), prefix, StringComparison.OrdinalIgnoreCase))
            .Select(p => ((string Name, JsonElement Value)?)(p.Name, p.Value.Clone()))
            .FirstOrDefault();
    }

    private static bool IsEmpty(ScopeManifestText doc, string key)
    {
        // Callers confirm the key holds an object before calling, since EnumerateObject throws for
        // any other value kind.
        using var document = JsonDocument.Parse(doc.Raw(key)!);
        return !document.RootElement.EnumerateObject().Any();
    }

    private static string Paths(IEnumerable<string> paths) => ScopeManifestText.Array(paths.Select(ScopeManifestText.Quote));

    /// <summary>
    /// Returns the first member matching the name ignoring case. A missing member gives null, while
    /// a JSON null value gives an element of kind Null.
    /// </summary>
    internal static JsonElement? Member(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object
            ? value.EnumerateObject().Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(p => (JsonElement?)p.Value).FirstOrDefault()
            : null;

    /// <summary>
    /// Returns the existing spelling, or the given name when absent, so an edit of "cone" reaches a
    /// member spelled "Cone" instead of adding a second one.
    /// </summary>
    private static string MemberName(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object
            ? value.EnumerateObject().Select(p => p.Name)
                .FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? name
            : name;

    /// <summary>
    /// Reads member spelling from doc's current text rather than the base, so members added earlier
    /// in this composition are found.
    /// </summary>
    private static string MemberNameIn(ScopeManifestText doc, string key, string name)
    {
        using var document = JsonDocument.Parse(doc.Raw(key)!);
        return MemberName(document.RootElement, name);
    }

    /// <summary>
    /// Reformats a whole document created from a blank base and appends a trailing newline.
    /// </summary>
    private static string Indented(string text)
    {
        using var document = JsonDocument.Parse(text);
        var buffer = new ArrayBufferWriter<byte>();
        // The writer is disposed, and therefore flushed, when the using block ends, before
        // WrittenSpan is read.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Indented = true,
            // Metinde Türkçe de var; varsayılan kodlayıcı onu \uXXXX'e çevirirdi.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            document.WriteTo(writer);
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan) + "\n";
    }
}
