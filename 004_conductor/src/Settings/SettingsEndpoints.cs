/*
 * Serves HTTP handlers for live settings: lane seats, checkout paths and their expected branches,
 * the PAT parent status, machine settings, runner paths, Claude targets, project roots and store
 * migrations. Each handler trims and checks its route or body input with Required and Blank, hands
 * the work to an injected store or service, and projects the result into an anonymous object
 * returned through Results.Ok. Failures are not returned as values but thrown as
 * ConductorException (Rejected or NotFound), so callers see only success shapes here. Lane writes
 * and deletions call RetryFailedMigration after their own work, and the machine-setting, lane and
 * runner-path writes report a migration step through MigrationView. The class holds no mutable
 * state, only constant error codes and the fixed launch target list.
 */
using System.Runtime.CompilerServices;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Sandbox;
using PriroTec.Conductor.Settings.Provisioning;

namespace PriroTec.Conductor.Settings;

/// <summary>Canli ayar yuzeyi: seritler, klon yollari, makine ayarlari, calistirici yollari ve proje kokleri.</summary>
public static class SettingsEndpoints
{
   /// <summary>
   /// CreateOnly compares this case-insensitively, so "Create" also selects create mode; in that
   /// mode PutLane always throws and never writes.
   /// </summary>
   public const string CreateMode = "create";
   /// <summary>
   /// Stable error codes that clients can match on; the message text next to them is Turkish and
   /// may change, the code should not.
   /// </summary>
   public const string SeatExistsCode = "lane.seat.exists";
   public const string ModeInvalidCode = "lane.write.mode.invalid";
   public const string SeatClaudePathRetiredCode = "lane.claude.path.retired";

   // ---- Seritler ----

   public static Microsoft.AspNetCore.Http.IResult GetLanes(ILaneSeatStore lanes)
   {
      // The configuration is loaded once; count is taken from the loaded config itself rather than
      // recomputed from the seat list.
      var config = lanes.Load();
      return Results.Ok(new
      {
         path = config.SourcePath,
         count = config.Count,
         lanes = config.Seats.Select(SeatView),
      });
   }

   /// <summary>Var olan yuvanin calisma ayarlarini yazar — <c>PUT /lanes/{project}/{lane}</c>.</summary>
   public static Microsoft.AspNetCore.Http.IResult PutLane(
      string project, string lane, string? mode, LaneSeatBody body,
      ILaneSeatStore lanes, IExecutionProfileStore profiles, IRunnerPathStore runnerPaths)
   {
      // Required trims, so " alpha " and "alpha" address the same seat, and a whitespace-only
      // segment is rejected with the given code.
      var projectName = Required(project, "lane.project.required", "proje");
      var laneName = Required(lane, "lane.name.required", "serit");
      // Identity fields and claudePath are checked first, so a body carrying role together with a
      // bad mode reports lane.identity.derived, not lane.write.mode.invalid.
      RejectIdentity(projectName, laneName, body);
      RejectClaudePath(projectName, laneName, body);

      var createOnly = CreateOnly(mode);      // gecersiz kip, hedef ve profil alanlarindan once reddedilir
      // The seat is read before the mode branch because both create-mode outcomes and the later
      // update depend on whether it exists.
      var present = lanes.Load().Find(projectName, laneName);

      // Create mode has no writing path: an existing seat yields lane.seat.exists with its
      // details, a missing seat yields lane.seat.create.retired.
      if (createOnly)
         throw present is not null
            ? SeatExists(projectName, laneName, present)
            : ConductorException.Rejected("lane.seat.create.retired",
               $"'{projectName}/{laneName}' yazilmadi: yalniz-yoksa-olustur kipi emekli; {LaneSeatIdentity.OnDemandPath}.");

      // Blank trims and returns null for empty input, then the value is lowercased, so " WSL "
      // becomes "wsl" and passes; an omitted target becomes null and clears the stored target
      // below.
      var target = Blank(body.Target)?.ToLowerInvariant();
      if (target is not null && !Targets.Contains(target, StringComparer.Ordinal))
         throw ConductorException.Rejected("lane.target.invalid",
            $"'{body.Target}' gecersiz launch hedefi. Gecerli degerler: {string.Join(" | ", Targets)}.");

      var profile = Blank(body.Profile);
      // A profile name is accepted only if the current profile snapshot finds it; a blank profile
      // skips the check and clears the reference.
      if (profile is not null && profiles.Snapshot().Find(profile) is null)
         throw ConductorException.Rejected("profile.reference.not.found",
            $"'{profile}' adli calistirma profili yok; once profili tanimlayin (PUT /profiles/{profile}).");

      var existing = present;
      // Existence is checked after target and profile validation, so a bad target on a missing
      // seat reports lane.target.invalid rather than not found.
      if (existing is null)
         throw ConductorException.NotFound("lane.seat.not.found",
            $"'{projectName}/{laneName}' yuva kaydi yok; yazim yuva acmaz. {Capitalized(LaneSeatIdentity.OnDemandPath)}.");

      // The with-copy keeps role, areas, kind and the seat identity, and replaces exactly target,
      // enabled and profile with the body values, nulls included.
      var revised = existing with { Target = target, Enabled = body.Enabled, Profile = profile };
      // After the upsert a previously failed runner-path migration is retried; a null step is
      // reported as migration null.
      lanes.Upsert(revised);
      return Results.Ok(new
      {
         project = revised.Project,
         lane = revised.Lane,
         role = revised.Role,
         effectiveRole = revised.EffectiveRole,
         target = revised.Target,
         enabled = revised.Enabled,
         profile = revised.Profile,
         areas = revised.Areas.Select(a => a.ToString()),
         kind = revised.Kind,
         migration = MigrationView(runnerPaths.RetryFailedMigration()),
      });
   }

   private static void RejectIdentity(string project, string lane, LaneSeatBody body)
   {
      // All offending field names are collected first so one rejection lists them together, e.g.
      // "role, areas"; any non-null value counts, even an empty areas list.
      var identity = new List<string>();
      if (body.Role is not null) identity.Add("role");
      if (body.Areas is not null) identity.Add("areas");
      if (body.Kind is not null) identity.Add("kind");
      if (identity.Count == 0) return;
      throw ConductorException.Rejected("lane.identity.derived",
         $"'{project}/{lane}' yaziminda kimlik alani var ({string.Join(", ", identity)}); "
         + $"{LaneSeatIdentity.OnDemandPath}. "
         + "Bu uc yalniz calisma ayarlarini yazar: target, enabled, profile. Kayit degismedi.");
   }

   /// <summary>Erken reddetme: calistirici yolu artik yuva kaydi degil.</summary>
   private static void RejectClaudePath(string project, string lane, LaneSeatBody body)
   {
      // Any non-null claudePath, including an empty string, rejects the whole write; nothing is
      // stored.
      if (body.ClaudePath is null) return;
      throw ConductorException.Rejected(SeatClaudePathRetiredCode,
         $"'{project}/{lane}' yaziminda claudePath var; calistirici yolu yuva alani degildir, makinede (calistirici, kabuk) "
         + "basina tek satirdir: PUT /runner-paths/claude/{kabuk} (operator). Kayit degismedi.");
   }

   /// <summary>
   /// Upper-cases only the first character with the invariant culture, so a leading "i" becomes "I"
   /// and not the Turkish dotted capital; empty text is returned unchanged.
   /// </summary>
   private static string Capitalized(string text)
      => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];   // cumle basi (TR-guvenli)

   /// <summary>Yazim kipi: yalniz <see cref="CreateMode"/> (yalniz yoksa olustur); baska deger reddedilir.</summary>
   private static bool CreateOnly(string? mode)
   {
      // Null or blank mode means a plain update (false); "create" in any casing means create-only
      // (true); any other value throws.
      var requested = Blank(mode);
      if (requested is null) return false;
      if (string.Equals(requested, CreateMode, StringComparison.OrdinalIgnoreCase)) return true;
      throw ConductorException.Rejected(ModeInvalidCode,
         $"'{mode}' gecersiz yazim kipi. Gecerli deger: {CreateMode} (yalniz yoksa olustur); kip yazilmazsa var olan yuvanin "
         + "calisma ayari yazilir.");
   }

   /// <summary>
   /// The extensions give clients the lane name and the existing seat's areas; when no seat is
   /// passed, lane falls back to the requested name and areas is null.
   /// </summary>
   private static ConductorException SeatExists(string project, string lane, LaneSeat? present)
      => new(SeatExistsCode, ConductorErrorKind.Rejected,
         $"'{project}/{present?.Lane ?? lane}' yuvasi zaten var; yalniz-yoksa-olustur kipinde var olan yuva yazilmaz "
         + "(hedef, profil, ac/kapat korunur). Calisma ayarlari kipsiz PUT /lanes/{proje}/{yuva} ile yazilir; "
         + $"{LaneSeatIdentity.OnDemandPath}.")
      {
         Extensions = new Dictionary<string, object?>
         {
            ["lane"] = present?.Lane ?? lane,
            ["areas"] = present?.Areas.Select(a => a.ToString()).ToList(),
         },
      };

   public static async Task<Microsoft.AspNetCore.Http.IResult> DeleteLane(
      string project, string lane, LaneTreeRemovalService removals, IRunnerPathStore runnerPaths, CancellationToken ct)
   {
      // Both route segments are validated before the removal service is called, so blank input
      // never reaches it.
      var projectName = Required(project, "lane.project.required", "proje");
      var laneName = Required(lane, "lane.name.required", "serit");
      // The removal service does the actual work and reports per-tree outcomes and warnings; this
      // handler only reshapes them.
      var removal = await removals.RemoveLaneSeatAsync(projectName, laneName, ct);
      return Results.Ok(new
      {
         removed = true,
         project = removal.Project,
         lane = removal.Lane,
         trees = removal.Trees.Select(TreeRemovalView),
         warnings = removal.Warnings,
         warningParts = removal.WarningTexts.Select(w => w.Part("warnings", null)),
         migration = MigrationView(runnerPaths.RetryFailedMigration()),
      });
   }

   /// <summary>
   /// Internal so other endpoint classes can reuse the same tree shape; the kept-branch code,
   /// params and key are null when the removal carries none.
   /// </summary>
   internal static object TreeRemovalView(LaneTreeRemoval t) => new
   {
      path = t.Path,
      treeRemoved = t.TreeRemoved,
      branch = t.Branch,
      branchDeleted = t.BranchDeleted,
      branchKept = t.BranchKept,
      branchKeptCode = t.BranchKeptText?.Code,
      branchKeptParams = t.BranchKeptText?.Params,
      otherBranch = t.OtherBranch,
      key = t.Key?.View(),
   };

   /// <summary>Tasima adiminin kamuya acik bicimi; adim yoksa null.</summary>
   private static object? MigrationView(MigrationStep? m) => m is null
      ? null
      : new
      {
         status = m.Status.ToString().ToLowerInvariant(),
         detail = m.Detail,
         detailCode = m.DetailCoded?.Code,
         detailParams = m.DetailCoded?.Params,
         parts = m.DetailParts,
      };

   // ---- PAT ebeveyn durumu (salt okunur) ----

   /// <summary>Ebeveyn PAT durumunu seritler, klonlar, kimlik yuvalari ve ebeveyn profil katalogundan okur.</summary>
   public static async Task<Microsoft.AspNetCore.Http.IResult> GetPatParentsStatus(
      IPatParentsSource source, ILaneSeatStore lanes, IProjectCheckoutStore checkouts,
      ICredentialSlotStore slots, IParentProfileCatalog catalog, CancellationToken ct)
   {
      // The catalog is read once and the same reading feeds both the resolvable-role mapping and
      // the catalog-gap report, so the two cannot disagree.
      var catalogRead = await catalog.ReadAsync(ct);
      return Results.Ok(PatParentsStatus.Read(
         source, lanes.Load().Seats, checkouts.List(), ResolvableParentRoles.Of(slots.ListMappings(), catalogRead),
         ResolvableParentRoles.CatalogGap(catalogRead)));
   }

   /// <summary>
   /// Same fields as the PutLane response minus migration, so listing and writing a seat return
   /// matching shapes.
   /// </summary>
   private static object SeatView(LaneSeat s) => new
   {
      project = s.Project,
      lane = s.Lane,
      role = s.Role,
      effectiveRole = s.EffectiveRole,
      target = s.Target,
      enabled = s.Enabled,
      profile = s.Profile,
      areas = s.Areas.Select(a => a.ToString()),
      kind = s.Kind,
   };

   // ---- Proje klon yollari ----

   public static async Task<Microsoft.AspNetCore.Http.IResult> GetCheckouts(
      IProjectCheckoutStore checkouts, AppCheckoutResolver resolver, CancellationToken ct)
   {
      // Apps are read one checkout at a time, each with its own await, so a listing costs one
      // manifest read per registered checkout.
      var checkoutRows = checkouts.List();
      var rows = new List<object>();
      foreach (var c in checkoutRows)
      {
         var apps = await resolver.ReadAppsAsync(c.Path, ct);
         rows.Add(new
         {
            project = c.Project,
            path = c.Path,
            addedAt = c.AddedAt,
            expectedBranch = c.ExpectedBranch,
            apps = apps.Apps.Order(StringComparer.Ordinal),
            manifestFound = apps.ManifestFound,
            failure = apps.Failure,
            failureCode = apps.FailureText?.Code,
            failureParams = apps.FailureText?.Params,
         });
      }
      return Results.Ok(new { count = rows.Count, checkouts = rows });
   }

   /// <summary>
   /// Klon yolunu repo kokune normalize edip kaydeder; cikti: created (yeni kayit mi). Yol cozulemezse reddedilir.
   /// </summary>
   public static async Task<Microsoft.AspNetCore.Http.IResult> PostCheckout(
      ProjectCheckoutBody body, IProjectCheckoutStore checkouts, RepoRootNormalizer normalizer, CancellationToken ct)
   {
      // Only the project is checked here; a null path is passed on as an empty string, leaving the
      // decision to the normalizer.
      var project = Required(body.Project, "project.checkout.project.required", "proje");
      var reading = await normalizer.NormalizeAsync(body.Path ?? string.Empty, ct);
      // A null root means normalization failed; its failure text appears both in the message and
      // as the "failure" error parameter.
      if (reading.Root is null)
         throw ConductorException.Rejected("project.checkout.path.invalid",
            $"Klon yolu kaydedilemedi: {reading.Failure}.", null, ErrorParams.Of(("failure", reading.Failure)));
      var root = reading.Root;
      // The store's result is returned as created, telling the client whether a new record was
      // added.
      var added = checkouts.Add(project, root);
      return Results.Ok(new { project, path = root, created = added });
   }

   public static Microsoft.AspNetCore.Http.IResult DeleteCheckout(string project, string path, IProjectCheckoutStore checkouts)
   {
      var projectName = Required(project, "project.checkout.project.required", "proje");
      var location = Required(path, "project.checkout.path.required", "yol");
      // The lookup uses the normalized root, but the response echoes the caller's path as given.
      var removed = checkouts.Remove(projectName, RepoRootNormalizer.Normalize(location));
      if (!removed)
         throw ConductorException.NotFound("project.checkout.not.found",
            $"'{projectName}' projesinin '{location}' klonu kayitli degil.");
      return Results.Ok(new { removed = true, project = projectName, path = location });
   }

   /// <summary>Kayitli klonun beklenen dalini yazar; dal adi once git'in kendi kuraliyla dogrulanir.</summary>
   public static async Task<Microsoft.AspNetCore.Http.IResult> PutExpectedBranch(
      ExpectedBranchBody body, IProjectCheckoutStore checkouts, IProcessRunner processRunner, CancellationToken ct)
   {
      var project = Required(body.Project, "project.checkout.project.required", "proje");
      var raw = Required(body.Path, "project.checkout.path.required", "yol");
      var branch = Required(body.Branch, "project.checkout.branch.required", "dal");
      // The branch name is validated before the checkout lookup, so an invalid name on an
      // unregistered checkout reports branch.invalid rather than not found.
      await RequireBranchNameAsync(branch, processRunner, ct);
      if (!checkouts.SetExpectedBranch(project, RepoRootNormalizer.Normalize(raw), branch))
         throw ConductorException.NotFound("project.checkout.not.found",
            $"'{project}' projesinin '{raw}' klonu kayitli degil.");
      return Results.Ok(new { project, path = raw, expectedBranch = branch });
   }

   /// <summary>Kayitli klonun beklenen dalini kaldirir (alan NULL yazilir; kayit korunur).</summary>
   public static Microsoft.AspNetCore.Http.IResult DeleteExpectedBranch(string project, string path, IProjectCheckoutStore checkouts)
   {
      var projectName = Required(project, "project.checkout.project.required", "proje");
      var location = Required(path, "project.checkout.path.required", "yol");
      // Writing null clears the expected branch while keeping the checkout row; false from the
      // store means no such checkout.
      if (!checkouts.SetExpectedBranch(projectName, RepoRootNormalizer.Normalize(location), null))
         throw ConductorException.NotFound("project.checkout.not.found",
            $"'{projectName}' projesinin '{location}' klonu kayitli degil.");
      return Results.Ok(new { project = projectName, path = location, expectedBranch = (string?)null });
   }

   /// <summary>Dal adi <c>git check-ref-format --branch</c> ile dogrulanir; 'HEAD' ve git'in farkli bicime
   /// cevirdigi adlar reddedilir.</summary>
   private static async Task RequireBranchNameAsync(string branch, IProcessRunner processRunner, CancellationToken ct)
   {
      // "HEAD" is refused in any casing before git is run at all.
      if (string.Equals(branch, "HEAD", StringComparison.OrdinalIgnoreCase))
         throw ConductorException.Rejected("project.checkout.branch.invalid",
            "'HEAD' dal adi olarak yazilamaz: detached ana checkout'u dogru dal sayardi.");
      // The arguments go to git as separate items, so the branch name is not split or
      // reinterpreted by this method.
      var run = await processRunner.RunAsync("git", ["check-ref-format", "--branch", branch], ct: ct);
      if (!run.Success)
         throw ConductorException.Rejected("project.checkout.branch.invalid",
            $"'{branch}' gecerli bir dal adi degil: {run.Stderr.Trim()}");
      // check-ref-format --branch can expand shorthand such as "@{-1}" into another branch name;
      // if the trimmed output differs from the input, the name is not literal and is refused.
      if (!string.Equals(run.Stdout.Trim(), branch, StringComparison.Ordinal))
         throw ConductorException.Rejected("project.checkout.branch.invalid",
            $"'{branch}' kalici bir dal adi degil; git onu '{run.Stdout.Trim()}' diye acti.");
   }

   // ---- Makine ayarlari ----

   public static Microsoft.AspNetCore.Http.IResult GetMachineSettings(
      IMachineSettingsStore machine, ConductorSettings resolver, SandboxSettings sandbox)
   {
      // The machine rows are the stored values only, while effective resolves every allowed key,
      // including keys with no stored row.
      var rows = machine.List().Select(s => new { key = s.Key, value = s.Value, updatedAt = s.UpdatedAt });
      var keys = MachineSettingKeys.Allowed;
      var effective = keys.Keys.Select(k => EffectiveView(resolver.Resolve(k)));
      return Results.Ok(new
      {
         machine = rows,
         allowedKeys = keys,
         effective,
         sandbox = sandbox.View(),
         commitAttribution = CommitAttributionSettings.Read(machine).View(),
      });
   }

   /// <summary>Makine ayarini yazar. Servis yazimi reddederse (desteklenmeyen anahtar / kotu deger)
   /// ConductorException yukari tasinir.</summary>
   public static async Task<Microsoft.AspNetCore.Http.IResult> PutMachineSetting(
      string key, MachineSettingBody body, MachineSettingsService service, CancellationToken ct)
   {
      // The service validates the key and value and throws on rejection; this handler only shapes
      // a successful result.
      var result = await service.SetAsync(key, body.Value, ct);
      var warning = result.Warning;
      return Results.Ok(new
      {
         key = result.Key,
         value = result.Value,
         effectiveSource = result.Effective.SourceName,
         warning = warning is null
            ? null
            : new { code = warning.Code, message = warning.Message,
                    @params = warning.Params ?? ErrorParams.Of() },
         migration = MigrationView(result.Migration),
      });
   }

   public static Microsoft.AspNetCore.Http.IResult DeleteMachineSetting(string key, MachineSettingsService service)
   {
      // Delete returns the setting as resolved after removal, showing which source now wins, such
      // as an environment fallback.
      var resolved = service.Delete(key);
      return Results.Ok(new { removed = true, key, effective = EffectiveView(resolved) });
   }

   /// <summary>Efektif ayarin kamuya acik bicimi: deger, kazandigi kaynak ve env FALLBACK bayraklariyla.</summary>
   private static object EffectiveView(ResolvedSetting s) => new
   {
      key = s.Key,
      value = s.Value,
      source = s.SourceName,
      hasEnvFallback = MachineSettingKeys.HasEnvFallback(s.Key),
      envName = MachineSettingKeys.EnvNameOf(s.Key),
   };

   // ---- Claude calistirici hedefleri ----

   public static Microsoft.AspNetCore.Http.IResult GetClaudeTargets(ClaudeTargetReader reader)
   {
      // Every target is passed through field by field; status, code and params come from the
      // reader unchanged.
      var targets = reader.ReadAll();
      return Results.Ok(new
      {
         targets = targets.Select(t => new
         {
            name = t.Name,
            runner = t.Runner,
            shell = t.Shell,
            configured = t.Configured,
            configuredSource = t.ConfiguredSource,
            resolvedPath = t.ResolvedPath,
            version = t.Version,
            exeSource = t.ExeSource,
            status = t.Status,
            code = t.Code,
            @params = t.Params,
            detail = t.Detail,
         }),
      });
   }

   // ---- Calistirici yollari (tek calistirici+kabuk tablosu) ----

   /// <summary>Kayitli calistirici yollarini, gecerli calistirici/kabuk listelerini, tasima engelini ve son
   /// tasima hatasini dondurur.</summary>
   public static Microsoft.AspNetCore.Http.IResult GetRunnerPaths(IRunnerPathStore store)
   {
      // With no recorded failure, the code and params are null and the parts are an empty array,
      // never null.
      var leftover = store.MigrationFailure();
      return Results.Ok(new
      {
         runners = AgentRunners.All,
         shells = RunnerShells.All,
         paths = store.List().Select(p => new { runner = p.Runner, shell = p.Shell, path = p.Path, updatedAt = p.UpdatedAt }),
         migration = store.MigrationBlock(),
         lastFailureCode = leftover?.DetailCode,
         lastFailureParams = leftover?.DetailParams,
         lastFailureParts = leftover?.DetailParts ?? [],
      });
   }

   /// <summary>Bir (calistirici, kabuk) cifti icin yol yazar; dogrulama servistedir.</summary>
   public static Microsoft.AspNetCore.Http.IResult PutRunnerPath(
      string runner, string shell, RunnerPathBody body, RunnerPathService service)
   {
      // Runner and shell are validated by the service; the response reports the stored values and
      // any migration step the write triggered.
      var written = service.Set(runner, shell, body.Path);
      return Results.Ok(new
      {
         runner = written.Runner,
         shell = written.Shell,
         path = written.Path,
         migration = MigrationView(written.Migration),
      });
   }

   public static Microsoft.AspNetCore.Http.IResult DeleteRunnerPath(string runner, string shell, RunnerPathService service)
   {
      // The response reports removed true whenever Delete returns without throwing.
      service.Delete(runner, shell);
      return Results.Ok(new { removed = true, runner, shell });
   }

   // ---- Proje koku ----

   public static Microsoft.AspNetCore.Http.IResult GetProjectRoots(IProjectRootStore roots)
   {
      // Count and rows come from the same list, so they always agree.
      var projects = roots.List();
      return Results.Ok(new
      {
         count = projects.Count,
         roots = projects.Select(p => new { project = p.Project, path = p.Path, updatedAt = p.UpdatedAt }),
      });
   }

   /// <summary>Proje kokunu yazar ve <see cref="ProjectRootScanner"/> ile altindaki klonlari tarar.</summary>
   public static async Task<Microsoft.AspNetCore.Http.IResult> PutProjectRoot(
      string project, ProjectRootBody body, ProjectRootScanner scanner, CancellationToken ct)
   {
      // The scanner both stores the root and scans below it; the response lists found checkouts,
      // missing ones and excluded paths.
      var scan = await scanner.SetAsync(project, body.Path, ct);
      return Results.Ok(ScanView(scan));
   }

   public static async Task<Microsoft.AspNetCore.Http.IResult> RefreshProjectRoot(
      string project, ProjectRootScanner scanner, CancellationToken ct)
   {
      // Re-scans the already stored root for the project without changing it.
      var scan = await scanner.RefreshAsync(project, ct);
      return Results.Ok(ScanView(scan));
   }

   public static Microsoft.AspNetCore.Http.IResult DeleteProjectRoot(string project, IProjectRootStore roots)
   {
      // False from the store means no root was registered, reported as not found.
      if (!roots.Delete(project))
         throw ConductorException.NotFound("project.root.not.registered",
            $"'{project}' projesinin kok dizini kayitli degil.");
      return Results.Ok(new { removed = true, project });
   }

   /// <summary>Tarama sonucunun cevap bicimi.</summary>
   private static object ScanView(ProjectRootScan scan) => new
   {
      project = scan.Project,
      root = scan.Root,
      kind = scan.Kind == ProjectRootKind.Repo ? "repo" : "folder",
      added = scan.Checkouts.Count(c => c.Added),
      checkouts = scan.Checkouts.Select(c => new
      {
         path = c.Path,
         added = c.Added,
         apps = c.Apps,
         scopesFile = c.ScopesFile,
         appsFailure = c.AppsFailure,
         appsFailureCode = c.AppsFailureCode,
         appsFailureParams = c.AppsFailureParams,
      }),
      missing = scan.Missing,
      excluded = scan.Excluded.Select(e => new
      {
         path = e.Path,
         reason = e.Reason,
         reasonCode = e.ReasonCode,
      }),
   };

   // ---- Depo tasimalari ----

   public static Microsoft.AspNetCore.Http.IResult GetStoreMigrations(IStoreMigrationLedger ledger)
      => Results.Ok(new { migrations = ledger.List().Select(StoreMigrationView.Of) });


   /// <summary>
   /// Internal so other endpoint classes share the same rule: returns the trimmed value, or throws
   /// Rejected with the given code and a "{what} zorunlu." message.
   /// </summary>
   internal static string Required(string? value, string code, string what)
      => Blank(value) ?? throw ConductorException.Rejected(code, $"{what} zorunlu.");

   /// <summary>
   /// Null, empty and whitespace-only all become null; any other value comes back trimmed.
   /// </summary>
   private static string? Blank(string? value)
      => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

   /// <summary>
   /// Stored lowercase and matched ordinally, which works because PutLane lowercases the target
   /// before the lookup.
   /// </summary>
   private static readonly string[] Targets = ["wsl", "windows"];
}
