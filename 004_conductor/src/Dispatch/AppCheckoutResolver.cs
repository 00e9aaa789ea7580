using System.Text.Json;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch
{
    /// <summary>
    /// The one place that decides which working tree serves a lane's <c>app</c>,
    /// for the commit-lane spinner AND the <c>build</c> <c>RunBuild</c> — so the same
    /// <c>(project, app)</c> cannot resolve to one tree on the spinner row and
    /// another at build time (PROCESS: one substrate, two states).
    ///
    /// <para><b>Multi-clone (PROCESS 3.4.10 storage milestone).</b> Resolves
    /// against the per-project clone home (<see cref="LaneSeatLedger.ClonesHome"/>,
    /// <c>~/vibe/clones/&lt;Org_Repo&gt;/</c>) via the builds-owned catalog
    /// (<see cref="IProjectCheckoutStore"/>) and reads EXACTLY ONE identity file:
    /// each clone tree's committed <c>.vibe/worktree-scopes.json</c>
    /// (<see cref="WorktreeScopesFile"/>) — its <c>.apps</c> key answers
    /// file-first. The single-<c>Roots</c> identity string
    /// (<c>AppPaths:Roots</c>, <c>Substitution</c>, <c>MissingRoot</c>) is
    /// RETIRED: no per-machine mapping, directory convention, or shared
    /// committed overlay participates here.</para>
    /// </summary>
    public sealed class AppCheckoutResolver
    {
        public const string UnresolvedCode = "app.checkout.unresolved";
        public const string AmbiguousCode = "app.checkout.ambiguous";

        private readonly IProjectCheckoutStore checkouts;
        private readonly IStoreMigrationLedger migrations;
        private readonly SqliteAppPathsStore legacyAppPaths;
        private readonly IProcessRunner processRunner;
        private readonly IOptions<ConductorOptions> options;

        public AppCheckoutResolver(
            IProjectCheckoutStore checkouts,
            IStoreMigrationLedger migrations,
            SqliteAppPathsStore legacyAppPaths,
            IProcessRunner processRunner,
            IOptions<ConductorOptions> options)
        {
            this.checkouts = checkouts;
            this.migrations = migrations;
            this.legacyAppPaths = legacyAppPaths;
            this.processRunner = processRunner;
            this.options = options;
        }

        /// <summary>The committed scopes manifest's file name.</summary>
        private string ScopesFileName => options.Value.Worktree.ScopesFile;

        /// <summary>
        /// Resolves the dispatchable <c>(project, app, module)</c> from the
        /// project's checkout clones and their committed manifests.
        /// </summary>
        public async Task<string> ResolveAsync(string project, string app, string module, CancellationToken ct)
        {
            var classified = await ClassifyAsync(project, app, module, ct);
            return classified.Path ?? throw classified.Error!.ToException();
        }

        /// <summary>
        /// The same resolution with its CLASS identified (<see cref="AppCheckoutResolution"/>):
        /// the ledger's Builds view consumes this classification too — it
        /// reports these conditions as one closed lane state per row (missing
        /// clone / ambiguous / unreadable anchor / deferred migration) rather
        /// than guessing from error prose.
        /// </summary>
        public async Task<AppCheckoutResolution> ClassifyAsync(
            string project, string app, string module, CancellationToken ct)
        {
            // A deferred multi-clone migration keeps resolving through the
            // legacy app-paths store until the operator runs the migration.
            if (migrations.Find("project-checkouts")?.Status == "deferred")
                return ResolveLegacy(project, app, module);

            var clones = checkouts.ListFor(project);
            if (clones.Count == 0)
            {
                // PROCESS 3.4.10: placement is NEITHER a local filesystem mapping nor a
                // directory convention — it is discovery under ~/vibe/clones/.
                return AppCheckoutResolution.Failed(
                    "noCheckout",
                    UnresolvedCode,
                    ConductorMessages.Text("worktree.app.checkout.no.clone",
                        ("project", project), ("where", LaneSeatLedger.ClonesHome)),
                    AppCheckoutResolution.UnresolvedParams("noCheckout", project));
            }

            // No app named (the explicit WHOLE-project intent, orchestration-
            // reference.md section 19.1) — only a project with exactly one
            // checkout is unambiguous.
            if (string.IsNullOrWhiteSpace(app))
            {
                if (clones.Count == 1)
                    return AppCheckoutResolution.Resolved(clones[0].Path);
                return AppCheckoutResolution.Failed(
                    "ambiguous",
                    AmbiguousCode,
                    ConductorMessages.Text("worktree.app.checkout.ambiguous#no.app",
                        ("project", project), ("count", clones.Count),
                        ("clones", string.Join(", ", clones.Select(c => c.Path)))),
                    AppCheckoutResolution.AmbiguousParams(
                        project, null, clones.Select(c => c.Path).ToArray()));
            }

            var name = app.Trim();
            var matches = new List<string>();
            var unreadable = new List<string>();
            foreach (var clone in clones)
            {
                var apps = await ReadAppsAsync(clone.Path, ct);
                if (apps.Failure is not null) { unreadable.Add($"{clone.Path} ({apps.Failure})"); continue; }
                if (apps.Apps.Contains(name)) matches.Add(clone.Path);
            }

            if (matches.Count == 1) return AppCheckoutResolution.Resolved(matches[0]);
            if (matches.Count > 1)
                return AppCheckoutResolution.Failed(
                    "ambiguous",
                    AmbiguousCode,
                    ConductorMessages.Text("worktree.app.checkout.ambiguous#app",
                        ("project", project), ("app", name), ("count", matches.Count),
                        ("clones", string.Join(", ", matches))),
                    AppCheckoutResolution.AmbiguousParams(project, name, matches));
            return unreadable.Count > 0
                ? AppCheckoutResolution.Failed(
                    "unmeasured",
                    UnresolvedCode,
                    ConductorMessages.Text("worktree.app.checkout.unmeasured",
                        ("project", project), ("app", name),
                        ("clones", string.Join("; ", unreadable))),
                    AppCheckoutResolution.UnresolvedParams("unmeasured", project, name,
                        clones: unreadable))
                : AppCheckoutResolution.Failed(
                    "missing",
                    UnresolvedCode,
                    ConductorMessages.Text(
                        "worktree.app.checkout.missing",
                        ("project", project), ("app", name), ("file", ScopesFileName)),
                    AppCheckoutResolution.UnresolvedParams("missing", project, name, ScopesFileName));
        }

        /// <summary>Reads one clone's committed <c>.apps</c> from its HEAD
        /// <c>.vibe/worktree-scopes.json</c>. COMMITTED identity — never the
        /// working tree — so a paused lane's uncommitted edit cannot change
        /// the clone's rows or answers (the exactly-one-identity rule the
        /// ledger's manifest reads obey too). <see cref="CloneApps.ManifestFound"/>
        /// distinguishes "no manifest at this clone's HEAD" (absent —
        /// context, not a failure) from "the manifest failed as identity"
        /// (failure set) — the ledger's Builds view reports each lane state
        /// from this provenance.</summary>
        public async Task<CloneApps> ReadAppsAsync(string clonePath, CancellationToken ct)
        {
            var none = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var readable = await ReadManifestAsync(clonePath, ct);
            if (readable.FailureText is { } failed)
                return new CloneApps(none, failed);
            if (readable.File is null)
                return new CloneApps(none, null, ManifestFound: false);
            try
            {
                return new CloneApps(
                    new HashSet<string>(
                        readable.File.LoadApps(), StringComparer.OrdinalIgnoreCase),
                    null, ManifestFound: true);
            }
            catch (JsonException ex)
            {
                return new CloneApps(none,
                    CodedText.Of("app.checkout.manifest.invalid",
                        ConductorMessages.Text("worktree.app.checkout.manifest.invalid",
                            ("file", ScopesFileName), ("error", ex.Message)),
                        ("file", ScopesFileName), ("error", ex.Message)),
                    ManifestFound: true);
            }
        }

        /// <summary>One clone's COMMITTED manifest identity (HEAD's
        /// <c>worktree-scopes.json</c> via <see cref="WorktreeScopesFile.ReadAtHeadAsync"/>)
        /// plus its exact committed bytes. The working tree is a paused
        /// lane's seat, code, and local history — not repository identity; a
        /// clone that cannot produce a committed manifest has no <c>.apps</c>
        /// and no area map (missing manifest is absence — context, not a
        /// failure — <see cref="WorktreeScopesFile.HeadReading.FailureText"/>,
        /// invalid is the coded failure).</summary>
        public async Task<CloneManifest> ReadManifestAsync(string clonePath, CancellationToken ct)
        {
            var read = await WorktreeScopesFile.ReadAtHeadAsync(
                processRunner, clonePath, ScopesFileName, ct);
            return new CloneManifest(read.File, read.FailureText, read.Text);
        }

        /// <summary>
        /// ONE ordered manifest read per clone: each unreadable clone's
        /// represented failure is marked <c>unmeasured</c> over its own
        /// code/params (the underlying classification fact is preserved).
        /// The represented failure is the coded identity of why a clone's
        /// committed HEAD is unreadable; a deferred clone catalog adds one
        /// <c>app.checkout.clones.deferred</c> part.
        /// </summary>
        public async Task<ProjectManifests> ReadProjectManifestsAsync(
            string project, CancellationToken ct)
        {
            var unreadable = new List<CodedPart>();
            if (migrations.Find("project-checkouts")?.Status == "deferred")
                unreadable.Add(CodedText.Of("app.checkout.clones.deferred",
                        ConductorMessages.Text(
                            "worktree.app.checkout.clones.deferred"))
                    .Part("unmeasured"));
            var clones = checkouts.ListFor(project);
            var areaMaps = new List<CloneAreaMap>();
            var areasUnreadable = new List<CodedPart>();
            foreach (var clone in clones)
            {
                var manifest = await ReadManifestAsync(clone.Path, ct);
                if (manifest.FailureText is { } failure)
                {
                    unreadable.Add(CodedPart.Of(
                        "unmeasured",
                        clone.Path, failure.Coded, $"{clone.Path} ({failure.Text})"));
                    continue;
                }
                if (manifest.File is null) continue;
                try
                {
                    areaMaps.Add(CloneAreaMap.Of(manifest.File));
                }
                catch (JsonException ex)
                {
                    // The manifest parsed (projects/apps readable) but
                    // .areas is malformed — areas truth from that clone is
                    // unmeasured, NOT mislabeled unreadable.
                    areasUnreadable.Add(CodedText.Of("app.checkout.areas.invalid",
                        ConductorMessages.Text("worktree.app.checkout.areas.invalid",
                            ("clone", clone.Path),
                            ("file", ScopesFileName), ("error", ex.Message)),
                        ("file", ScopesFileName), ("error", ex.Message))
                        .Part("unmeasured", clone.Path));
                }
            }
            return new ProjectManifests(clones.Count,
                unreadable.Select(p => p.Text).ToList())
            {
                AreaMaps = areaMaps,
                AreasUnreadable = areasUnreadable.Select(p => p.Text).ToList(),
                UnreadableParts = unreadable,
                AreasUnreadableParts = areasUnreadable,
            };
        }

        /// <summary>Reads one checkout clone's committed HEAD tree
        /// (<c>git ls-tree -r -z HEAD</c>) via the shared exact-path blob
        /// cache. Clone arguments MUST come from
        /// <see cref="IProjectCheckoutStore"/> generation-bound results.</summary>
        public Task<IBuildTreeView> ReadHeadTreeAsync(string clonePath, CancellationToken ct)
            => CommitBuildTreeView.LoadAsync(
                processRunner, clonePath, "HEAD", blobs, ct);

        readonly CommitBuildTreeView.BlobCache blobs = new();

        private AppCheckoutResolution ResolveLegacy(
            string project, string app, string module)
        {
            var key = AppPathResolver.BuildKey(project, app, module);
            var paths = legacyAppPaths.Load();
            if (!paths.TryGetValue(key, out var anchor) || string.IsNullOrWhiteSpace(anchor))
                return AppCheckoutResolution.Failed(
                    "missing",
                    UnresolvedCode,
                    ConductorMessages.Text(
                        "worktree.app.checkout.legacy#missing",
                        ("key", key)),
                    AppCheckoutResolution.UnresolvedParams("missing", key: key));
            var root = Path.GetFullPath(anchor);
            return Directory.Exists(root)
                ? AppCheckoutResolution.Resolved(anchor)
                : AppCheckoutResolution.Failed(
                    "missing",
                    UnresolvedCode,
                    ConductorMessages.Text(
                        "worktree.app.checkout.legacy#dir.missing",
                        ("key", key), ("path", anchor)),
                    AppCheckoutResolution.UnresolvedParams("missing", key: key, path: anchor));
        }

        /// <summary>
        /// A clone's committed <c>.apps</c>: <see cref="ManifestFound"/>
        /// distinguishes "no manifest at this clone's HEAD" (absent — the
        /// ledger's Builds view names the <c>no-manifest</c> lane state)
        /// from "the manifest failed as identity" (<see cref="FailureText"/>
        /// — the <c>unmeasured-manifest</c> state). Failure is the coded
        /// identity of why a clone's committed HEAD cannot be read.
        /// </summary>
        public sealed record CloneApps(
            IReadOnlySet<string> Apps,
            CodedText? FailureText,
            bool ManifestFound = false)
        {
            public string? Failure => FailureText?.Text;
        }

        /// <summary>
        /// A clone's COMMITTED manifest identity and exact bytes.
        /// <see cref="File"/> is the validated <c>worktree-scopes.json</c>
        /// manifest at the clone's HEAD;
        /// <see cref="FailureText"/> is the coded failure when the file cannot
        /// be read as identity.
        /// <see cref="Text"/> is the exact committed manifest body, or null
        /// when HEAD has no manifest.
        /// </summary>
        public sealed record CloneManifest(
            WorktreeScopesFile? File,
            CodedText? FailureText,
            string? Text = null)
        {
            public string? Failure => FailureText?.Text;
        }
    }
}
