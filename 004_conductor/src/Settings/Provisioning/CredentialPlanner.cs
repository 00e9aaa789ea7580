/*
 * Builds a read-only credential plan for one flow entry (a work folder, a project, or the machine)
 * from the secret document, enabled lane seats, project roots, stored slot records and live
 * identity validation of each PAT. PlanAsync measures the gateway PAT first to settle the machine
 * id. It then hands off to exactly one of the folder, project or machine planners, and each of
 * them appends to shared item and skipped lists. Each planned slot ends up "new", "replace" or
 * "renew" through Decide or DecideWorkFolder, and Difference supplies the first property mismatch
 * as the reason. A per-call cache validates each distinct token against identity at most once per
 * plan.
 */
using System.Runtime.InteropServices;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings.Desktop;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Settings.Provisioning;

// Akışın read-only planlayıcısı: secret store + dispatch şeridi + proje kayıtları +
// identity GET /v1/me ile tam durumu toplar (identity'de hiçbir şey değiştirilmez). Gateway PAT'ı
// machine kalemi, role-parent PAT'ları proje kalemi, işgünü klasörünün PAT'ı klasör kalemi olarak plana girer.
// Sözleşme: kod/mesaj Agenda AKIŞ-HESAP-02, PAT sağlayıcı ve mapping Agenda AKIŞ-HESAP-03.
public sealed class CredentialPlanner(
    ISecretStore secrets,
    ConductorSecrets effectiveSecrets,
    ICredentialSlotStore slots,
    IMachineSettingsStore machine,
    ILaneSeatStore lanes,
    IProjectRootStore roots,
    IIdentityDeviceClient identity,
    ClaudeDesktopTarget desktop,
    IParentProfileCatalog catalog)
{
    // Proje kapsamlı kalemlerin (project parent) lane scope'u.
    public const string LaneScope = "{project}:conductor:lane";

    // Klasör içindeki makine-yerel per-lane kimlik dosyası; klasörün PAT'ları MCP dosyasının yanında buradan da okunur.
    internal const string AgentRuntimeIdentityFile = ".agent-runtime.json";

    // GET /v1/me ölçümü: token dizisinin identity'de geçerli ve KeyId'si olan üyeleri
    // (çözülmeyen/geçersiz olanlar atılır). Aynı planlamadaki ölçüm tekrarı önbellekten gelir.
    private delegate Task<IReadOnlyList<IdentityPatValidation>> LiveMeasure(IEnumerable<string> tokens);

    /// <summary>
    /// Convenience overload: a null selection means every slot of the entry is considered.
    /// </summary>
    public Task<CredentialPlan> PlanAsync(CredentialFlowEntry entry, CancellationToken ct) =>
        PlanAsync(entry, null, ct);

    public async Task<CredentialPlan> PlanAsync(CredentialFlowEntry entry, IReadOnlyCollection<string>? selected, CancellationToken ct)
    {
        // The secret document is loaded once and the same snapshot is passed to both the project
        // and machine planners.
        var document = secrets.Load();
        // Devre dışı (soft-delete) şerit plana girmez.
        var seats = lanes.Load().Seats.Where(s => !s.IsDisabled).ToList();
        // Selection keys are trimmed and lower-cased here, and an empty list behaves like null, so
        // every slot is planned.
        var requested = Requested(selected);
        // Tarama başına token başına bir identity /v1/me — aynı token'ı kalemler üst üste sorgulamaz.
        Dictionary<string, IdentityPatValidation> validations = new(StringComparer.Ordinal);
        // Local function closing over the validations cache and ct, handed to the planners as
        // LiveMeasure; if a role parent token equals the gateway token, the second lookup hits the
        // cache and identity is called only once.
        async Task<IReadOnlyList<IdentityPatValidation>> LiveAsync(IEnumerable<string> tokens)
        {
            var live = new List<IdentityPatValidation>();
            // OfType<string> drops null tokens, such as a role with no own parent record; blank
            // and repeated tokens are also skipped before any identity call.
            foreach (var token in tokens.OfType<string>().Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.Ordinal))
            {
                // Invalid results are cached as well, so a rejected token is not sent to identity
                // again within the same plan.
                if (!validations.TryGetValue(token, out var validation))
                    validations[token] = validation = await identity.ValidateAsync(token, ct);
                // Only results that are valid and carry a KeyId count as live; anything else is
                // treated as if no PAT were present.
                if (validation.Valid && !string.IsNullOrWhiteSpace(validation.KeyId)) live.Add(validation);
            }
            return live;
        }
        // The gateway PAT is measured for every entry kind, because the machine id fallback below
        // depends on it.
        var gatewayLive = await LiveAsync(new[] { effectiveSecrets.Get(SecretKeys.GatewayPat) });
        var machineId = machine.Get("credentials.machine.id");
        var machineSource = "stored";
        // A stored machine id wins; only when it is blank does the first live gateway PAT that
        // reports a machine id supply one.
        if (string.IsNullOrWhiteSpace(machineId))
        {
            machineId = gatewayLive
                .Select(v => v.MachineId).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));
            // Records the origin of the id: "stored", "gateway-pat", or "new" when nothing was
            // found and machineId stays null.
            machineSource = machineId is null ? "new" : "gateway-pat";
        }

        var items = new List<PlannedCredential>();
        var skipped = new List<SkippedCredential>();
        // A folder takes precedence over a project; with neither set, only the machine's gateway
        // slot is planned.
        if (entry.Folder is { } folder)
            // İşgünü klasörü kalemi: lane'inki gibi tek PAT'lı.
            await PlanWorkFolderAsync(folder, requested, LiveAsync, machineId, items, skipped, ct);
        else if (entry.Project is { } project)
            await PlanProjectAsync(project, document, seats, requested, LiveAsync, machineId, items, skipped, ct);
        else
            await PlanMachineAsync(document, seats, requested, gatewayLive, machineId, items, skipped);

        // The plan carries the local host name and the .NET runtime identifier next to the
        // resolved machine id and its source.
        return new CredentialPlan(
            machineId, machineSource, Environment.MachineName, RuntimeInformation.RuntimeIdentifier, items, skipped);
    }

    // Seçim kümesi null ise hepsi değerlendirilir (feed akışı); değilse yalnız anahtarı (küçük harf,
    // ordinal) küme içinde olan slotlar.
    private static bool IsSelected(HashSet<string>? requested, CredentialSlot slot) =>
        requested is null || requested.Contains(slot.Key);

    // Kullanıcı bu yuvayı seçmedi — skipped gerekçesi.
    private static SkippedCredential NotSelected(CredentialSlot slot) => new(
        slot.Key,
        [CredentialText.Of("credential.skip.unselected",
            "secilmedi")]);

    // Seçim kümesi: boş ya da null ise null (hepsi); üyeler kırpılıp küçük harfe çevrilir, ordinal karşılaştırılır.
    internal static HashSet<string>? Requested(IReadOnlyCollection<string>? selected)
    {
        // Example: [" Gateway ", null] becomes {"gateway", ""}, since null members turn into empty
        // strings before trimming.
        if (selected is null || selected.Count == 0) return null;
        return selected.Select(s => (s ?? "").Trim().ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
    }

    // Bilinmeyen slot anahtarı istenmişse plan reddedilir.
    internal static void RejectUnknown(HashSet<string>? requested, IReadOnlyList<string> known)
    {
        if (requested is null) return;
        // Unknown keys are sorted ordinally so the message and its params are stable; requested
        // {"x", "gateway"} against known ["gateway"] reports only 'x'.
        var unknown = requested.Where(s => !known.Contains(s, StringComparer.Ordinal))
            .Order(StringComparer.Ordinal).ToList();
        if (unknown.Count > 0)
            throw ConductorException.Rejected("credential.plan.slot.unknown",
                $"Bilinmeyen yuva: {string.Join(", ", unknown.Select(u => "'" + u + "'"))}. Bilinen yuvalar: {string.Join(", ", known)}.",
                null, ErrorParams.Of(
                    ("unknown", unknown.ToArray()), ("known", known.ToArray())));
    }

    /// <summary>
    /// Falls back to the default mapping for the slot's mapping key when no mapping is stored for
    /// it.
    /// </summary>
    private CredentialProfileMapping Mapping(CredentialSlot slot) =>
        slots.FindMapping(slot.MappingKey) ?? CredentialProfileMap.Default(slot.MappingKey);

    private PlannedCredential Decide(CredentialSlot slot, CredentialProperties wanted, IReadOnlyList<IdentityPatValidation> live, string? machineId)
    {
        // With no live PAT the slot is "new", with no target key and no other active keys.
        if (live.Count == 0)
            return new PlannedCredential(slot, Kind: "new", wanted, null,
                [CredentialText.Of("credential.reason.slot.empty",
                    "yuvada aktif PAT yok (bos, gecersiz, suresi dolmus ya da iptal)")], []);
        // The last delivery trail stored for this slot, used to choose which live PAT to target.
        var delivered = slots.FindSlot(slot.Key)?.Delivered;
        // Prefers the live PAT whose KeyId matches the delivered one; otherwise the first live PAT
        // is targeted. Example: live [k1, k2], delivered k2 gives target k2 and others [k1].
        var target = live.FirstOrDefault(v => v.KeyId == delivered?.KeyId) ?? live[0];
        var others = live.Where(v => v != target).Select(v => v.KeyId).ToList();
        // The delivery trail is compared only when it describes the targeted key; a trail for
        // another key is treated as untracked.
        var difference = Difference(slot, wanted,
            delivered?.KeyId == target.KeyId ? delivered : null, target.MachineId, machineId);
        // Any difference forces "replace"; identical properties allow "renew" of the targeted key.
        return difference is not null
            ? new PlannedCredential(slot, Kind: "replace", wanted, target.KeyId, [difference], others)
            : new PlannedCredential(slot, Kind: "renew", wanted, target.KeyId,
                [CredentialText.Of("credential.reason.slot.same",
                    "aktif PAT istenen ozelliklerle ayni")], others);
    }

    // Farkın ilk nedeni (sırayla düşülür); hiçbiri yoksa null (renew).
    internal static CredentialText? Difference(
        CredentialSlot slot, CredentialProperties wanted, DeliveredCredential? delivered, string? currentMachine, string? machineId)
    {
        // Checks run in a fixed order and the first mismatch wins: untracked, machine, profile,
        // projects, role, scopes.
        if (delivered is null)
            return CredentialText.Of("credential.reason.diff.untracked",
                "aktif PAT'in ozellikleri bilinmiyor (akistan teslim izi yok, elle yapistirilmis)");
        // A null plan machine id always counts as a machine difference; otherwise machine ids are
        // compared case-insensitively.
        if (machineId is null || !string.Equals(currentMachine, machineId, StringComparison.OrdinalIgnoreCase))
            return CredentialText.Of("credential.reason.diff.machine",
                $"aktif PAT baska makinede ({currentMachine ?? "bilinmiyor"} -> {machineId ?? "yeni kayit"})",
                ("from", currentMachine), ("to", machineId));
        if (!string.Equals(delivered.ProfileSlug, wanted.ProfileSlug, StringComparison.OrdinalIgnoreCase))
            return CredentialText.Of("credential.reason.diff.profile",
                $"profil farkli ({delivered.ProfileSlug} -> {wanted.ProfileSlug})",
                ("from", delivered.ProfileSlug), ("to", wanted.ProfileSlug));
        // Slots whose server resolves projects skip the project-set comparison entirely.
        if (!slot.ServerResolvesProjects && !SameSet(delivered.Projects, wanted.Projects))
            return CredentialText.Of("credential.reason.diff.projects",
                $"proje kumesi farkli ([{string.Join(", ", delivered.Projects)}] -> [{string.Join(", ", wanted.Projects)}])",
                ("from", delivered.Projects), ("to", wanted.Projects));
        // null role = profilin kendi sabit rolü; null ile boş rol aynı sayılır.
        if (!string.Equals(delivered.ActorRole ?? "", wanted.ActorRole ?? "", StringComparison.OrdinalIgnoreCase))
            return CredentialText.Of("credential.reason.diff.role",
                $"rol farkli ({delivered.ActorRole ?? "profilde sabit"} -> {wanted.ActorRole ?? "profilde sabit"})",
                ("from", delivered.ActorRole), ("to", wanted.ActorRole));
        // Scopes are compared as sets, so order and duplicates do not create a difference.
        if (!SameSet(delivered.SelectedScopes, wanted.SelectedScopes))
            return CredentialText.Of("credential.reason.diff.scopes",
                $"secilmis yetkiler farkli ([{string.Join(", ", delivered.SelectedScopes)}] -> [{string.Join(", ", wanted.SelectedScopes)}])",
                ("from", delivered.SelectedScopes), ("to", wanted.SelectedScopes));
        // Null means the active PAT matches every wanted property, which Decide turns into
        // "renew".
        return null;
    }

    /// <summary>
    /// The set built from a is case-insensitive and SetEquals uses that comparer, so ["A", "b"]
    /// equals ["b", "a", "a"].
    /// </summary>
    private static bool SameSet(IReadOnlyList<string> a, IReadOnlyList<string> b) =>
        a.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(b);

    // Makine hesabı: gateway PAT'ı tek kalem.
    private Task PlanMachineAsync(
        SecretDocument document, IReadOnlyList<LaneSeat> seats, HashSet<string>? requested,
        IReadOnlyList<IdentityPatValidation> gatewayLive, string? machineId, List<PlannedCredential> items, List<SkippedCredential> skipped)
    {
        // For a machine entry the gateway key is the only valid selection.
        RejectUnknown(requested, [CredentialSlot.Gateway.Key]);
        // Project names from roots, enabled seats and stored parent records, trimmed, lower-cased,
        // de-duplicated and sorted; here they are used only to decide whether the plan would be
        // empty.
        var projects = roots.List().Select(r => r.Project)
            .Concat(seats.Select(s => s.Project))
            .Concat((document.PatParents ?? SecretPatParents.Empty).Projects.Keys)
            .Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0)
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        // An unselected gateway is only skipped, but with no known projects either, the check
        // below then throws.
        if (!IsSelected(requested, CredentialSlot.Gateway))
            skipped.Add(NotSelected(CredentialSlot.Gateway));
        else
        {
            var mapping = Mapping(CredentialSlot.Gateway);
            if (mapping is not null)
                items.Add(Decide(CredentialSlot.Gateway,
                    // gateway kalemi proje kapsamı ve scope taşımaz.
                    new CredentialProperties(mapping.ProfileSlug, [], mapping.ActorRole, []),
                    gatewayLive, machineId));
        }
        // Ne kalem ne proje varsa plan reddedilir.
        if (items.Count == 0 && projects.Count == 0)
            throw ConductorException.Rejected("credential.plan.projects.empty",
                ConductorMessages.Text("credential.plan.projects.empty"));
        // Runs synchronously; the completed task keeps the same calling shape as the other
        // planners.
        return Task.CompletedTask;
    }

    // Proje hesabı: (project, role) başına bir parent slot'u. Live ölçüm projenin o roldeki kayıtlı parent PAT'ıyla yapılır.
    private async Task PlanProjectAsync(
        string project, SecretDocument document, IReadOnlyList<LaneSeat> seats, HashSet<string>? requested,
        LiveMeasure live, string? machineId, List<PlannedCredential> items, List<SkippedCredential> skipped,
        CancellationToken ct)
    {
        // Rollerin profil çözümü için katalog bir kez okunur.
        var read = await catalog.ReadAsync(ct);
        // A missing parents section is treated as empty, so both the own-role and legacy lookups
        // below see no records.
        var parents = document.PatParents ?? SecretPatParents.Empty;
        // The project's own role-to-token records; a project without records gets an empty,
        // case-insensitive map.
        var own = parents.Projects.TryGetValue(project, out var ownRoles) ? ownRoles : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Kendi kaydı olmayan rollerde bu projeyi de kapsayan eski, çok-projeli role parent PAT'ları.
        var legacy = await LegacyRoleParentsAsync(project, parents, requested, live);
        // Role slots are the union of seat roles for this project (project matched
        // case-insensitively), own record roles, legacy roles and catalog-resolvable roles,
        // de-duplicated by slot key and sorted ordinally.
        var roleSlots = seats.Where(s => string.Equals(s.Project, project, StringComparison.OrdinalIgnoreCase))
            .Select(s => s.EffectiveRole).Concat(own.Keys).Concat(legacy.Keys)
            // Profil eşlemesi çözülebilen roller, kendi şeridi olmasa da planlanır.
            .Concat(ResolvableParentRoles.Of(slots.ListMappings(), read))
            .Select(role => CredentialSlot.Parent(project, role))
            .DistinctBy(s => s.Key).OrderBy(s => s.Key, StringComparer.Ordinal).ToList();
        // The selection is validated against this union, so a key for a role outside it rejects
        // the whole plan.
        RejectUnknown(requested, roleSlots.Select(s => s.Key).ToList());
        var catalogGap = ResolvableParentRoles.CatalogGap(read);
        // A catalog gap is reported once as a project-level skip, separate from the per-slot
        // skips.
        if (catalogGap is not null)
            skipped.Add(new SkippedCredential(ResolvableParentRoles.CatalogGapKey(project), [catalogGap]));
        foreach (var slot in roleSlots)
        {
            if (!IsSelected(requested, slot)) { skipped.Add(NotSelected(slot)); continue; }
            // Only the exclusion's overlap with this project is considered.
            var exclusion = Exclusion(slot, [project]);
            // Muafiyetli yuva yalnız açık istekle plana girer.
            if (exclusion is not null && requested is null)
            {
                skipped.Add(new SkippedCredential(slot.Key, [ExclusionText(
                    "credential.skip.excluded", exclusion,
                    "yuva acikca secilmedikce plana girmez; yetki verildiyse yuvayi secerek yeniden deneyin")]));
                continue;
            }
            // The role, the stored mapping and the catalog are resolved together; without a
            // mapping, the resolver's reason becomes the skip reason.
            var resolution = CredentialProfileMap.ResolveParent(slot.Role, slots.FindMapping(slot.MappingKey), read);
            var mapping = resolution.Mapping;
            if (mapping is null) { skipped.Add(new SkippedCredential(slot.Key, [resolution.Reason!])); continue; }
            // The wanted PAT covers exactly this project and carries the lane scope.
            var wanted = new CredentialProperties(mapping.ProfileSlug, [project], mapping.ActorRole, [LaneScope]);
            // Only the project's own token for this role is measured; a missing record yields
            // null, which LiveAsync drops, giving an empty list.
            var measured = await live(new[] { own.GetValueOrDefault(slot.Role) });
            // No legacy parent: normal Decide. Legacy parent with no live own PAT: the legacy key
            // is replaced. Both: Decide on the own PAT plus a kept note. Example: own token
            // invalid and legacy covering [a, b] for project a gives replace, with b orphaned.
            var item = !legacy.TryGetValue(slot.Role, out var old) ? Decide(slot, wanted, measured, machineId)
                : measured.Count == 0 ? ReplaceRoleParent(slot, wanted, old.Item1, old.Item2)
                : KeepRoleParent(Decide(slot, wanted, measured, machineId), old.Item1, old.Item2, machineId);
            // The exclusion note is appended only when the slot was planned despite an exclusion.
            items.Add(WithExclusion(item, exclusion,
                "yuva acikca secildi, yeniden deneniyor"));
        }
    }

    // Kayıtlı muafiyet verilen projelerle kesişiyorsa yalnız kesişen projelerle döner; yoksa null.
    private CredentialExclusion? Exclusion(CredentialSlot slot, IReadOnlyList<string> projects)
    {
        var value = slots.FindSlot(slot.Key)?.Excluded;
        // Intersect yields members of the stored list, so stored ["A", "c"] against ["a"] returns
        // ["A"].
        var overlap = value?.Projects.Intersect(projects, StringComparer.OrdinalIgnoreCase).ToList();
        if (value is null || overlap is not { Count: > 0 })
            return null;
        // Returns a copy limited to the overlapping projects; the stored record is not modified.
        return value with { Projects = overlap };
    }

    /// <summary>
    /// The timestamp is printed to minute precision; the projects and the raw time also go into the
    /// params for localized text.
    /// </summary>
    private static CredentialText ExclusionText(string code, CredentialExclusion exclusion, string consequence) =>
        CredentialText.Of(code,
            $"onceki akista ({exclusion.At:yyyy-MM-dd HH:mm} UTC) kalem basilmadi: [{string.Join(", ", exclusion.Projects)}] " +
            $"projesinde yetkin yoktu; {consequence}",
            ("projects", exclusion.Projects), ("at", exclusion.At));

    // Muafiyet varsa kalemin gerekçelerine muafiyet notu eklenmiş bir kopyası döner.
    private static PlannedCredential WithExclusion(PlannedCredential item, CredentialExclusion? exclusion, string consequence)
    {
        if (exclusion is null) return item;
        // Appends the note after the existing reasons on a copy, leaving the passed item
        // unchanged.
        return item with { ReasonParts = [.. item.ReasonParts, ExclusionText("credential.reason.excluded", exclusion, consequence)] };
    }

    // Rol başına kayıtlı parent PAT'lardan, identity'de geçerli olan ve bu projeyi kapsayanlar.
    private static async Task<Dictionary<string, (IdentityPatValidation, IReadOnlyList<string>)>> LegacyRoleParentsAsync(
        string project, SecretPatParents parents, HashSet<string>? requested, LiveMeasure live)
    {
        // Keyed by role, each value pairing the legacy PAT's validation with the projects it
        // covers.
        var legacy = new Dictionary<string, (IdentityPatValidation, IReadOnlyList<string>)>(StringComparer.Ordinal);
        // Roles are walked in ordinal order, and each token is measured through the shared cache.
        foreach (var (role, token) in parents.Roles.OrderBy(r => r.Key, StringComparer.Ordinal))
        {
            var slot = CredentialSlot.Parent(project, role);
            // Yalnız seçili yuvalar ve geçerli PAT'lar ölçülür.
            if (!IsSelected(requested, slot) || (await live(new[] { token })).FirstOrDefault() is not { } validation) continue;
            // The projects the PAT may issue for are parsed from its scopes; the entry is kept
            // only when that list contains this project (ordinal match).
            var covered = CredentialSlotScopes.PatIssueProjects(CallerIdentity.ParseScopes(validation.Scopes));
            if (covered.Contains(project, StringComparer.Ordinal)) legacy[slot.Role] = (validation, covered);
        }
        return legacy;
    }

    private static PlannedCredential ReplaceRoleParent(
        CredentialSlot slot, CredentialProperties wanted, IdentityPatValidation old, IReadOnlyList<string> covered)
    {
        // Orphans are the other covered projects; covered [a, b, c] for project b gives orphans
        // [a, c].
        var orphans = covered.Where(p => p != slot.Project).ToList();
        // The replacement targets the legacy key, and the flags tell the consumer which whole
        // project set loses that parent.
        return new PlannedCredential(slot, Kind: "replace", wanted, old.KeyId,
            [
                CredentialText.Of("credential.reason.parent.replace",
                    $"eski cok projeli '{slot.Role}' parent'i ([{string.Join(", ", covered)}]) '{slot.Project}' parent'iyla degistirilir",
                    ("role", slot.Role), ("covered", covered), ("project", slot.Project)),
                orphans.Count == 0
                    ? CredentialText.Of("credential.reason.parent.alone", "baska proje kapsamiyor")
                    : CredentialText.Of("credential.reason.parent.orphans",
                        "[" + string.Join(", ", orphans) + "] kendi proje akislari kosulana kadar parent'siz kalir",
                        ("projects", orphans)),
            ], [])
        { ReplacesRoleParent = true, ReplacedProjects = covered };
    }

    // Projenin kendi parent kaydı aktifken eski çok-projeli parent korunur; aynı makinedeyse
    // makine tekillik kapısı yeni mint'i reddedeceği için bu da gerekçe olarak eklenir.
    private static PlannedCredential KeepRoleParent(PlannedCredential own, IdentityPatValidation old, IReadOnlyList<string> covered, string? machineId)
    {
        // Copies the own-PAT reasons and appends the kept note, sized for exactly one extra entry.
        var reasons = new List<CredentialText>(own.ReasonParts.Count + 1);
        reasons.AddRange(own.ReasonParts);
        reasons.Add(CredentialText.Of("credential.reason.parent.kept",
            $"eski cok projeli '{own.Slot.Role}' parent'i ({old.KeyId}, [{string.Join(", ", covered)}]) " +
            "projenin kendi kaydi aktif oldugu icin degistirilmez",
            ("role", own.Slot.Role), ("keyId", old.KeyId), ("covered", covered)));
        // The singleton warning is added only when the own plan is not a renew and the legacy PAT
        // sits on this machine.
        if (own.Kind != "renew" && machineId is not null && string.Equals(old.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            reasons.Add(CredentialText.Of("credential.reason.parent.singleton",
                $"eski parent bu makinede '{own.Slot.Project}'yi kapsiyor: ayni profil ve roldense identity'nin makine tekillik kapisi yeni mint'i reddeder (pat.issue.machine_singleton), once eski parent'i iptal edin",
                ("project", own.Slot.Project)));
        // The legacy key is listed among the other active keys so it stays visible without being
        // targeted.
        return own with { ReasonParts = reasons, OtherActiveKeyIds = [.. own.OtherActiveKeyIds, old.KeyId] };
    }

    // Klasör kalemi: tek PAT'lı slot.
    private async Task PlanWorkFolderAsync(
        WorkFolder folder, HashSet<string>? requested, LiveMeasure live, string? machineId,
        List<PlannedCredential> items, List<SkippedCredential> skipped, CancellationToken ct)
    {
        // A folder has a single slot built from its id and role, so only that key is a valid
        // selection.
        var slot = CredentialSlot.WorkFolder(folder.Id, folder.Role);
        RejectUnknown(requested, [slot.Key]);
        // The exclusion is checked against all of the folder's projects.
        var exclusion = Exclusion(slot, folder.Projects);
        if (exclusion is not null && requested is null)
        {
            skipped.Add(new SkippedCredential(slot.Key, [ExclusionText(
                "credential.skip.excluded", exclusion,
                "kalem acikca secilmedikce plana girmez; yetki verildiyse kalemi secerek Uygula'yi yeniden deneyin")]));
            return;
        }
        // The mapping supplies only the profile slug; the projects, role and scopes come from the
        // folder record.
        var mapping = Mapping(slot);
        // Hayattalık yalnız klasör dosyalarındaki PAT'ların ölçümünden gelir; kayıtlı key yoksa ya da
        // dosyalarda PAT yoksa bilinmez (null).
        bool? keyLive = null;
        var recorded = folder.KeyId;
        IReadOnlyList<string>? tokens;
        // Short-circuit: without a recorded key, neither the desktop path nor the files are read.
        // keyLive becomes true when the recorded key is among the live PATs, false when the files
        // hold PATs but none live with that key, and stays null otherwise.
        if (recorded is { Length: > 0 } && (tokens = FolderPats(folder, await DesktopConfigPathAsync(folder, desktop, ct))) is { Count: > 0 })
            keyLive = (await live(tokens)).Any(v => v.KeyId == recorded);
        var item = DecideWorkFolder(slot, folder, new CredentialProperties(mapping.ProfileSlug, folder.Projects, folder.Role, folder.SelectedScopes), machineId, keyLive);
        items.Add(WithExclusion(item, exclusion,
            "kalem acikca secildi, yeniden deneniyor; yetki verilmediyse identity kalemi yine basmaz, projeyi klasorden cikarabilirsiniz"));
    }

    // Klasör slotunun kararı: kayıt yok/süresi dolmuş → new; iptal, onaylanmamış renew ya da
    // teslim izinden fark → replace; aksi halde renew.
    private PlannedCredential DecideWorkFolder(CredentialSlot slot, WorkFolder folder, CredentialProperties wanted, string? machineId, bool? keyLive)
    {
        var recorded = folder.KeyId;
        var expires = folder.KeyExpiresAt;
        // A missing key id, a missing expiry or an expiry at or before now all give "new", with no
        // key to replace.
        if (recorded is not { Length: > 0 } || expires is null || expires.Value <= DateTimeOffset.UtcNow)
            return NonRenewableTail("new", null, CredentialText.Of("credential.reason.folder.empty",
            "klasorde aktif PAT kaydi yok (hic basilmadi ya da suresi dolmus)"));
        // The stored slot record supplies both the unconfirmed-renew marker and the delivery trail
        // used below.
        var riskRecord = slots.FindSlot(slot.Key);
        // A recorded key that the measurement did not find live cannot be renewed and is replaced.
        if (keyLive is false) return NonRenewableTail("replace", recorded,
            CredentialText.Of("credential.reason.folder.revoked",
                "klasorun PAT'i (" + recorded + ") identity'de gecerli degil (panelden iptal edilmis ya da suresi dolmus; MCP dosyasindaki PAT olculdu); renew edilemez",
                ("keyId", recorded)));
        // Ölçülemeyen key'in önceki renew'i onaylanmadıysa yeniden renew planlanmaz.
        if (keyLive is null && riskRecord?.RenewUnconfirmedKeyId == recorded)
            return NonRenewableTail("replace", recorded,
                CredentialText.Of("credential.reason.folder.unconfirmed",
                    "onceki akista klasorun PAT'inin (" + recorded + ") renew'i onaylanmadi (key panelden iptal edildiyse identity renew'i pat.renew.revoked ile reddeder); yeniden renew planlanmaz",
                    ("keyId", recorded)));
        var delivered = riskRecord?.Delivered;
        // The machine id is passed as both current and wanted, so the machine check fails only
        // when it is null. With no property difference, a folder record updated after delivery
        // still forces replace. Without a trail for the recorded key, the folder is also replaced.
        var difference = delivered is not null && delivered.KeyId == recorded
            ? Difference(slot, wanted, delivered, machineId, machineId)
                ?? (folder.UpdatedAt > delivered.DeliveredAt
                    ? CredentialText.Of("credential.reason.folder.edited", "klasor kaydi son teslimden sonra yazildi (renew omru ve kumeyi eski PAT'ten kopyalardi)") : null)
            : CredentialText.Of("credential.reason.folder.undelivered",
                "klasorun PAT'i akistan teslim edilmedi (parent'tan turetilmis eski PAT renew edilemez)");
        // Every outcome carries the folder's PAT lifetime through the shared local helper.
        return difference is not null
            ? NonRenewableTail("replace", recorded, difference)
            : NonRenewableTail("renew", recorded,
                CredentialText.Of("credential.reason.folder.same", "klasorun PAT'i istenen ozelliklerle ayni"));

        // Her dal aynı slot/özellikleri ve klasörün PAT ömrünü taşır.
        PlannedCredential NonRenewableTail(string kind, string? keyId, CredentialText reason) => new(slot, kind, wanted, keyId, [reason], [])
        {
            LifetimeSeconds = folder.PatLifetimeSeconds
        };
    }

    // Klasörün PAT'ları: editörün MCP dosyası (Desktop klasöründe Desktop config dosyası) ve
    // klasördeki kimlik dosyası. Okunamayan/olmayan dosya yok sayılır.
    internal static IReadOnlyList<string> FolderPats(WorkFolder folder, string? desktopConfigPath)
    {
        // Desktop folders use the resolved desktop config path; other folders use the editor's MCP
        // file inside the folder, when the editor has one.
        var configPath = folder.IsDesktop
            ? desktopConfigPath
            : WorkFolderService.McpFileOf(folder.Editor) is { } file ? Path.Combine(folder.Path, file) : null;

        // Both candidate files are read, null paths are dropped, and PATs are de-duplicated across
        // the files.
        return new[] { configPath, Path.Combine(folder.Path, AgentRuntimeIdentityFile) }
            .OfType<string>().SelectMany(ReadPats).Distinct(StringComparer.Ordinal).ToList();
    }

    private static IReadOnlyList<string> ReadPats(string path)
    {
        // A missing file, IO error or access error yields an empty list; any other exception
        // propagates.
        try { return File.Exists(path) ? SecretRedaction.SystemPats(File.ReadAllText(path)) : []; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return []; }
    }

    // Klasör Desktop ise config dosyasının yolu Claude Desktop hedefinden çözülür; çözülemezse null.
    internal static async Task<string?> DesktopConfigPathAsync(WorkFolder folder, ClaudeDesktopTarget desktop, CancellationToken ct)
    {
        // Non-desktop folders never trigger the desktop lookup.
        if (!folder.IsDesktop) return null;
        var resolved = await desktop.LocateAsync(ct);
        // Only a "resolved" status with a path counts; any other outcome gives null, so no desktop
        // file is read.
        return resolved is { Status: "resolved", Path: not null } ? resolved.Path : null;
    }
}
