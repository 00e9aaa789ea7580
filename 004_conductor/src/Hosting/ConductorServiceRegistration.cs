using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Protocol;
using Velopack;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Dispatch.SessionCosts;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.LaneLocks;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Mcp;
using PriroTec.Conductor.Settings.Provisioning;
using PriroTec.Conductor.Settings.Secrets;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Status;
using PriroTec.Conductor.Readiness;
using PriroTec.Conductor.Pending;
using PriroTec.Conductor.Work;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Sandbox;
using PriroTec.Pat.Lease;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Hosting;

/// <summary>Wires the conductor's host services: DI registration for gateway adoption, the local-model dispatch substrate, and the MCP server. Extracted from <c>Program.cs</c>
/// for a single responsibility and unit-testable registration; the app's middleware pipeline stays in the host.</summary>
public static class ConductorServiceRegistration
{
    /// <summary>Registers every conductor dependency and hosted worker. Equivalent to the pre-extraction registration block in <c>Program.cs</c>.
    /// <paramref name="dataRoot"/> is the resolved machine-local app-data root (the caller already resolved <see cref="ConductorStartup.DataRootFile"/>);
    /// the appsettings-bound <see cref="ConductorOptions"/> object and its env overrides are built by the caller, since configuration sources are
    /// composed before the builder exists.</summary>
    public static WebApplicationBuilder AddConductorServices(
        this WebApplicationBuilder builder, ConductorOptions options, string dataRoot)
    {
        builder.AddConductorOptions(options);
        // Orderly down is owned here alone: in-flight detached turns record a real outcome before the listener closes (TS-2026-10-216).
        builder.Services.AddHostedService<ShutdownDrainService>();
        builder.AddConductorPersistence(dataRoot);
        builder.AddConductorGatewayClients();
        builder.AddConductorAppPaths(options, dataRoot);
        builder.AddConductorSecrets(dataRoot);
        builder.AddConductorCredentialProvisioning();
        builder.AddConductorDispatchCore();
        builder.AddConductorRunnersAndModels(options);
        // Prepare executes serially and routes CLI seats through the lane-lock gate.
        builder.AddConductorPrepare();
        builder.AddConductorTurns(options);
        builder.AddConductorMcp();
        builder.AddConductorBuilds(dataRoot);
        builder.AddConductorProbeStores();
        builder.AddConductorHttpErrors();
        builder.AddConductorProbes(options, dataRoot);
        builder.AddConductorSystemStatus(dataRoot);
        builder.AddConductorCallerAuth();
        builder.AddConductorPending();
        return builder;
    }

    /// <summary>Pending monitor: cached source read, derive stores, poll worker, Conductor-received page.</summary>
    private static void AddConductorPending(this WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<PendingReadClock>();
        builder.Services.AddScoped<PendingService>();
        builder.Services.AddScoped<WorkOverviewReader>();
        builder.Services.AddScoped<WorkPhaseFlowReader>();
        builder.Services.AddSingleton<IPendingSeenStore>(sp => new SqlitePendingSeenStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<IPendingReadStore>(sp => new SqlitePendingReadStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<PendingReadMarks>();
        builder.Services.AddSingleton<PendingNoticeHub>();
        builder.Services.AddSingleton<PendingMonitor>();
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<PendingMonitor>());
        builder.Services.AddHostedService<PendingPollService>();
    }

    /// <summary>Caller-PAT auth registration: dashboard session/CSRF store, the PAT cache + audit log, and the gateway-backed validator.</summary>
    private static void AddConductorCallerAuth(this WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<DashboardSessions>();
        builder.Services.AddSingleton<CallerPatCache>();
        builder.Services.AddSingleton<CallerAuthLog>();
        builder.Services.AddScoped<ICallerPatValidator, GatewayCallerPatValidator>();
    }

    /// <summary>System-status current plus history-over-stored-runs registration: the consolidated read, the
    /// runtime-kit service and its docs endpoints, and the page's reader.</summary>
    private static void AddConductorSystemStatus(this WebApplicationBuilder builder, string dataRoot)
    {
        builder.Services.AddSingleton(new AgentRuntimeKitRoot(Path.Combine(dataRoot, "agent-runtime-kit")));
        // The sandbox: job store, the docker/Claude-auth runner, the process-local job
        // service, the hourly retention worker, and the kit hash/container status, stage, orphan, and prune.
        builder.Services.AddSingleton<SandboxDocker>();
        builder.Services.AddSingleton<AgentRuntimeKitService>();
        // The served sandbox agent guide: the installed kit's guide, else an explicit no-kit fallback.
        builder.Services.AddSingleton<SandboxGuideService>();
        builder.Services.AddSingleton<ISandboxJobStore>(sp => new SqliteSandboxJobStore(
            sp.GetRequiredService<IDbConnectionFactory>(), sp.GetRequiredService<ILogger<SqliteSandboxJobStore>>()));
        builder.Services.AddSingleton<ISandboxRunner, RunJobLauncher>();
        builder.Services.AddSingleton<ISandboxKeyStatus, SandboxKeyStatus>();
        builder.Services.AddSingleton<ISandboxTokenProbe, GatewaySandboxTokenProbe>();
        builder.Services.AddSingleton(sp => new SandboxJobService(
            sp.GetRequiredService<ISandboxJobStore>(), sp.GetRequiredService<ISandboxRunner>(), sp.GetRequiredService<ISandboxKeyStatus>(),
            sp.GetRequiredService<ISandboxTokenProbe>(), sp.GetRequiredService<IOptions<ConductorOptions>>(), dataRoot,
            () => sp.GetRequiredService<ConductorSettings>().ApiBase(), sp.GetService<TimeProvider>() ?? TimeProvider.System,
            sp.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping, sp.GetRequiredService<ILogger<SandboxJobService>>()));
        builder.Services.AddSingleton<ISandboxKeyQuiescer>(sp => sp.GetRequiredService<SandboxJobService>());
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<SandboxJobService>());
        builder.Services.AddHostedService<SandboxOrphanContainerSweep>();
        builder.Services.AddHostedService<SandboxJobRetentionWorker>();
        builder.Services.AddHostedService<SandboxKitWorker>();
        // The shared local-service probe cache: both the startup measurement and the page's current reader resolve through this record.
        builder.Services.AddSingleton<StatusProbes>();
        builder.Services.AddSingleton<WorktreeScopeGaps>();
        builder.Services.AddSingleton<IConductorVersionReader, VelopackConductorVersionReader>();
        builder.Services.AddScoped<SystemStatusService>();
        builder.Services.AddSingleton<SystemStatusMonitor>();
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<SystemStatusMonitor>());
        builder.Services.AddHostedService<SystemStatusStartupMeasurement>();
        builder.Services.AddScoped<HarborLoginService>();
        builder.Services.AddScoped<MachineReadiness>();
        builder.Services.AddScoped<ReadinessService>();
        // The Dispatch page's Claude-target resolver: the configured settings file and the plugin marketplace read-only,
        // the install tree strictly from this bundle's own manifest via the process boundary.
        builder.Services.AddSingleton<ClaudeTargetReader>();
        // This machine's own user settings file wins over the committed project one on the Claude status check and the
        // /reload recipe (PM-2026-07-02-006 directive 4) — a checkout is shared, a settings file is personal.
        builder.Services.AddSingleton<ClaudeUserSettingsFile>(_ => ClaudeUserSettingsFile.ForCurrentUser());
        // The System-status scope split: the projection's reader and the main-checkout
        // apply, plus the wizard page's manifest reads and guarded pin action.
        builder.Services.AddSingleton<ScopeManifestCommitter>();
        builder.Services.AddScoped<ScopeCloneApply>();
        builder.Services.AddScoped<ScopeApplyService>();
        builder.Services.AddScoped<ScopeRegistryReader>();
        builder.Services.AddScoped<ScopeSplitWizardService>();
    }

    /// <summary>Typed gateway-bound client setup: applies the gateway base address, the stored gateway PAT as the
    /// bearer when one is present, and (on request) the Conductor User-Agent.</summary>
    internal static void UseGateway(IServiceProvider services, HttpClient c, bool userAgent = false)
    {
        UseGatewayBase(services, c);
        var pat = services.GetRequiredService<ConductorSecrets>().Get(SecretKeys.GatewayPat);
        if (pat is not null) c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", pat);
        if (userAgent) c.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Conductor", "2.0"));
    }

    /// <summary>Base-address-only variant for the few typed clients that gateway-gate with a per-call
    /// <c>requestPat</c> (host AUTHN) instead of a bound PAT.</summary>
    internal static void UseGatewayBase(IServiceProvider services, HttpClient c)
    {
        var apiBase = services.GetRequiredService<ConductorSettings>().ApiBase();
        if (apiBase is not null) c.BaseAddress = new Uri(apiBase.TrimEnd('/') + "/");
    }

    /// <summary>Secret store: file-backed and DPAPI-protected under the data root; setup orchestration over it.</summary>
    private static void AddConductorSecrets(this WebApplicationBuilder builder, string dataRoot)
    {
        builder.Services.AddSingleton<ISecretProtector>(_ => OperatingSystem.IsWindows() ? new DpapiSecretProtector() : new DataProtectionSecretProtector(dataRoot));
        builder.Services.AddSingleton<ISecretStore>(sp => new FileSecretStore(Path.Combine(dataRoot, "secrets.dat"), sp.GetRequiredService<ISecretProtector>()));
        builder.Services.AddSingleton<ConductorSecrets>();
        // Setup orchestration (device-flow login, agent handoff); the wizard reads its state.
        builder.Services.AddSingleton<ConductorSetup>();
    }

    /// <summary>Credential-slot desired state, its lease clients, and the reconciliation service.</summary>
    private static void AddConductorCredentialProvisioning(this WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<ICredentialSlotStore>(sp => new SqliteCredentialSlotStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddHttpClient<IIdentityDeviceClient, IdentityDeviceClient>((sp, c) =>
            UseGatewayBase(sp, c));
        builder.Services.AddHttpClient<IPatProfileCatalogClient, PatProfileCatalogClient>((sp, c) => UseGateway(sp, c));
        builder.Services.AddScoped<IParentProfileCatalog, ParentProfileCatalog>();
        builder.Services.AddScoped<CredentialPlanner>();
        builder.Services.AddScoped<CredentialDeliveryWriter>();
        builder.Services.AddSingleton(sp => new CredentialProvisioningService(
            sp.GetRequiredService<IServiceScopeFactory>(), sp.GetService<TimeProvider>() ?? TimeProvider.System,
            sp.GetRequiredService<ILogger<CredentialProvisioningService>>(),
            sp.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping));
        // Shutdown stops scheduling new reconciles only; an in-flight lease ceremony settles its own result (TS-2026-10-216).
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<CredentialProvisioningService>());
    }

    /// <summary>Conductor options binding.</summary>
    private static void AddConductorOptions(this WebApplicationBuilder builder, ConductorOptions options) =>
        builder.Services.AddSingleton(Microsoft.Extensions.Options.Options.Create(options));

    /// <summary>Persistence bootstrap: SQLite connection factory + schema migration.</summary>
    private static void AddConductorPersistence(this WebApplicationBuilder builder, string dataRoot)
    {
        // The sqlite factory resolves its data-root-relative file against the startup data root,
        // never the working directory.
        string At(string name) => ConductorStartup.ResolveDataFile(dataRoot, name);
        builder.Services.AddSingleton<IDbConnectionFactory>(
            new SqliteConnectionFactory(At("conductor.db"), 5000));
        builder.Services.AddSingleton<ConductorDbBootstrapper>();
    }

    // The central gateway agent-task tree + catalog clients: the create/update/inspect/close
    // tools and the host UI's tree board + close bind to these; the host PAT attaches bearing the human
    // actor, the MCP orchestrator passes a lane identity. Shared caches stay singletons: client versions and
    // the gateway probe mint from their singleton construction graph.
    private static void AddConductorGatewayClients(this WebApplicationBuilder builder)
    {
        builder.Services.AddHttpClient<ITaskServerClient, TaskServerClient>((sp, c) => UseGateway(sp, c, userAgent: true));
        builder.Services.AddHttpClient<ICatalogClient, CatalogClient>((sp, c) => UseGateway(sp, c));
        builder.Services.AddHttpClient<IIssueClient, IssueClient>((sp, c) => UseGateway(sp, c, userAgent: true));
        builder.Services.AddHttpClient<IPendingSourceClient, PendingSourceClient>((sp, c) => UseGateway(sp, c, userAgent: true));
        // Versions + reachability cached process-wide so the live-probe badge renders without probing.
        builder.Services.AddHttpClient<IClientVersionsClient, ClientVersionsClient>((sp, c) =>
        {
            UseGatewayBase(sp, c);
            c.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Conductor", "2.0"));
        });
        builder.Services.AddHttpClient("gateway-probe");
        builder.Services.AddSingleton<GatewayProbe>();
    }

    /// <summary>Application-root feature: the SQLite-backed global registry + service, both probe strategies.</summary>
    private static void AddConductorAppPaths(this WebApplicationBuilder builder, ConductorOptions options, string dataRoot)
    {
        // project_checkouts: the durable one-row-per-project table the Client build consults (its PRIMARY KEY
        // is the cross-process exclusion). Registered before the substrates that depend on it.
        builder.Services.AddSingleton<IStoreMigrationLedger>(sp => new SqliteStoreMigrationLedger(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<IProjectCheckoutStore>(sp => new SqliteProjectCheckoutStore(sp.GetRequiredService<IDbConnectionFactory>()));
        // Per-machine settings: a key/value store plus the Machine Settings page read model + write service.
        builder.Services.AddSingleton<IMachineSettingsStore>(sp => new SqliteMachineSettingsStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<ILaneSeatStore>(sp => new SqliteLaneSeatStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<RepoRootNormalizer>();
        builder.Services.AddSingleton<ConductorSettings>();
        builder.Services.AddSingleton<LocalModelSettings>();
        // The operator sandbox config, editable from System status beside the local-lane knobs.
        builder.Services.AddSingleton<SandboxSettings>();
        builder.Services.AddScoped<MachineSettingsService>();
        builder.Services.AddSingleton<IRunnerPathStore>(sp => new SqliteRunnerPathStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddScoped<RunnerPathService>();
        builder.Services.AddSingleton<IProjectRootStore>(sp => new SqliteProjectRootStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<ProjectRootScanner>();
        builder.Services.AddSingleton<ITurnPermissionRuleStore>(sp => new SqliteTurnPermissionRuleStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<ITurnPermissionRuleSource>(sp => sp.GetRequiredService<ITurnPermissionRuleStore>());
        builder.Services.AddSingleton<TurnPermissionRuleService>();
        builder.Services.AddSingleton<IWorkFolderStore>(sp => new SqliteWorkFolderStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton(sp => new ClaudeDesktopTarget(dataRoot, sp.GetRequiredService<IProcessRunner>(),
            sp.GetRequiredService<IOptions<ConductorOptions>>()));
        builder.Services.AddSingleton<WorkFolderService>();
        builder.Services.AddScoped<WorkFolderApplyService>();
        builder.Services.AddSingleton(sp =>
            new SqliteAppPathsStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<AppCheckoutResolver>();
        builder.Services.AddSingleton(sp =>
            new AppPathResolver(sp.GetRequiredService<AppCheckoutResolver>()));
        // The bound-PAT identity client the App-paths guided flow calls.
        builder.Services.AddHttpClient<IIdentityClient, IdentityClient>((sp, c) => UseGateway(sp, c));
    }

    /// <summary>Dispatch core: Code-Area live read, both process execution shapes, worktree provisioning, launch envelope,
    /// and the launch-PAT minter.</summary>
    private static void AddConductorDispatchCore(this WebApplicationBuilder builder)
    {
        // The app's machine-local structural map (code-area-registry.dispatch-v1): Code Area is the preferred target map
        // and the fail-closed floor below it; the envelope + grant check are the slot-readiness gate.
        builder.Services.AddSingleton<CodeAreaRegistryCache>();
        builder.Services.AddScoped<CodeAreaRegistryReader>();
        builder.Services.AddScoped<PhaseAreaService>(); // IPhaseAreaReader: __unassigned, suggested_at, setChoice
        builder.Services.AddScoped<IPhaseAreaReader>(sp => sp.GetRequiredService<PhaseAreaService>());
        builder.Services.AddSingleton<IPhaseAreaChoiceStore, SqlitePhaseAreaChoiceStore>(); // the local phase.areaChoice store behind setChoice
        builder.Services.AddSingleton<IProcessRunner, ProcessRunner>();
        // Embedded agent sessions need the piped-stdin spawn shape next to the
        // read-only and direct-launch seams (TurnSessionHost, TS-2026-10-216).
        builder.Services.AddSingleton<IProcessInputRunner, ProcessRunner>();
        builder.Services.AddScoped<WorktreeProvisioner>();
        builder.Services.AddSingleton<IProfileSyncVersionReader, DotnetToolVersionReader>();
        builder.Services.AddSingleton<ProfileSyncToolLock>();
        builder.Services.AddSingleton<ProfileSyncUpdater>();
        // The singleton updater drains on shutdown with the other long-lived workers (TS-2026-10-216).
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<ProfileSyncUpdater>());
        builder.Services.AddScoped<ProfileSyncRunner>();
        builder.Services.AddHttpClient<IPatLeaseClient, PatLeaseClient>((sp, c) =>
            UseGatewayBase(sp, c));
        builder.Services.AddSingleton<IPatParentsSource, SecretPatParentsSource>();
        builder.Services.AddScoped<DispatchPatMinter>();
        builder.Services.AddScoped<AgentCredentialService>();
    }

    /// <summary>Backend resolver + Claude-model discovery: the gateway provider joins only when dispatched, with its own bound client.</summary>
    private static void AddConductorRunnersAndModels(this WebApplicationBuilder builder, ConductorOptions options)
    {
        builder.Services.AddSingleton<BackendResolver>();
        builder.Services.AddScoped<IAgentRunner, ClaudeCodeRunner>();
        builder.Services.AddScoped<IAgentRunner, CursorRunner>();
        builder.Services.AddScoped<IAgentRunner, ClaudeLocalRunner>();
        builder.Services.AddScoped<RunnerSelector>();
        builder.Services.AddScoped<IModelDiscoveryProvider, CursorModelDiscoveryProvider>();
        builder.Services.AddHttpClient<IModelDiscoveryProvider, ClaudeModelDiscoveryProvider>(c =>
        {
            if (!string.IsNullOrWhiteSpace(options.Discovery.AnthropicBaseUrl)) c.BaseAddress = new Uri(options.Discovery.AnthropicBaseUrl.TrimEnd('/') + "/");
        });
        builder.Services.AddHttpClient("lmstudio", (sp, c) =>
        {
            UseLmStudioBase(sp, c);
            var lmOpt = options.LocalDispatch.LmStudio;
            if (lmOpt.TimeoutMinutes > 0) c.Timeout = TimeSpan.FromMinutes(lmOpt.TimeoutMinutes);
        });
        // Observed upstream prompt_tokens ledger for the local-lane proxy's overflow fallback (no timeout — sessions are long).
        builder.Services.AddSingleton<LocalAnthropicObservations>();
        builder.Services.AddHttpClient("local-anthropic-upstream", (sp, c) =>
        {
            UseLmStudioBase(sp, c);
            c.Timeout = Timeout.InfiniteTimeSpan; // streaming sessions are long; the watchdog gates the whole run
        });
        builder.Services.AddSingleton<ILocalModelCandidateStore>(sp => new SqliteLocalModelCandidateStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<ILmStudioCatalogSnapshotStore>(sp => new SqliteLmStudioCatalogSnapshotStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddScoped<IModelDiscoveryProvider, LocalModelDiscoveryProvider>();
        builder.Services.AddScoped<ModelDiscoveryService>();
        builder.Services.AddSingleton<IModelConfigStore>(sp => new SqliteModelConfigStore(sp.GetRequiredService<IDbConnectionFactory>()));
    }

    /// <summary>LM Studio base-address resolution (local lane, default-off); shared by the dispatch client and the proxy's upstream client.</summary>
    internal static void UseLmStudioBase(IServiceProvider services, HttpClient c)
    {
        var resolved = services.GetRequiredService<LocalModelSettings>().LmStudioBaseUrl();
        if (resolved is not null) c.BaseAddress = new Uri(resolved);
    }

    /// <summary>Prepare cohort services — per-checkout execution slot + lane-tree dependency trio.</summary>
    private static void AddConductorPrepare(this WebApplicationBuilder builder)
    {
        builder.Services.AddScoped<ClaudeAuthProbe>();
        // inventory.seats is the seat-UI authority; lane identity, the Prepare identity verification, and
        // the app-authenticated Phase 0 re-proof.
        builder.Services.AddScoped<LaneTreeOccupants>();
        builder.Services.AddScoped<LaneIdentityService>();
        builder.Services.AddScoped<LaneCliAuthCheck>();
        builder.Services.AddScoped<LaneTreeSetup>();
        builder.Services.AddScoped<LaneTreeRemovalService>();
        builder.Services.AddScoped<PrepareOrchestrator>();
    }

    /// <summary>Detached turn execution, its stores and workers, embedded agent sessions, the turn-actor gate, and the MCP detached-state anchors.</summary>
    private static void AddConductorTurns(this WebApplicationBuilder builder, ConductorOptions options)
    {
        builder.Services.AddScoped<ITurnLedger, SqliteTurnLedger>();
        builder.Services.AddSingleton<PriroTec.Conductor.Dispatch.Pat.ILaneTreeStore>(sp => new SqliteLaneTreeStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<ITurnSummaryOutbox>(sp => new SqliteTurnSummaryOutbox(sp.GetRequiredService<IDbConnectionFactory>()));
        // Turn-scoped Gateway grant for outbound agent-ops telemetry.
        builder.Services.AddHttpClient("agent-ops-telemetry", (sp, c) =>
        {
            UseGateway(sp, c, userAgent: true);
            c.Timeout = TimeSpan.FromSeconds(20);
        });
        builder.Services.AddSingleton<ITurnSummaryClient, GatewayTurnSummaryClient>();
        // The build-outcome on-write hook: the store derives the stable output and
        // inserts the summary eligibility record; the sender composes and posts it like the turn
        // arm. Terminal causes cost no tokens — the sender never raises.
        builder.Services.AddSingleton(sp => new TurnSummarySender(
            new SqliteTurnLedger(sp.GetRequiredService<IDbConnectionFactory>()),
            sp.GetRequiredService<ITurnSummaryOutbox>(), sp.GetRequiredService<ITurnSummaryClient>(),
            sp.GetRequiredService<ILogger<TurnSummarySender>>(), sp.GetRequiredService<IBuildJobStore>()));
        builder.Services.AddSingleton<IBuildSummaryOutbox>(sp => new SqliteBuildSummaryOutbox(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<IBuildSummaryClient, GatewayBuildSummaryClient>();
        builder.Services.AddSingleton<BuildSummarySender>();
        // Session cost: store, Gateway client, and the dual local/WSL transcript scan —
        // above the turn-exit path; the scan worker runs after turn/build posting.
        builder.Services.AddSingleton<ISessionCostStore>(sp => new SqliteSessionCostStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<ISessionCostClient, GatewaySessionCostClient>();
        builder.Services.AddSingleton<ISessionTranscriptSource>(_ => new LocalSessionTranscriptSource());
        builder.Services.AddSingleton<ISessionTranscriptSource>(sp => new WslSessionTranscriptSource(
            sp.GetRequiredService<IProcessRunner>(), sp.GetRequiredService<IOptions<ConductorOptions>>()));
        builder.Services.AddSingleton<SessionTranscriptScanner>();
        builder.Services.AddSingleton(sp => new SessionCostSender(
            new SqliteTurnLedger(sp.GetRequiredService<IDbConnectionFactory>()), sp.GetRequiredService<ISessionCostStore>(),
            sp.GetRequiredService<IWorkFolderStore>(), sp.GetRequiredService<ISessionCostClient>(),
            sp.GetRequiredService<ILogger<SessionCostSender>>()));
        builder.Services.AddHostedService<TurnSummaryOutboxWorker>();
        builder.Services.AddHostedService<SessionTranscriptScanWorker>();
        builder.Services.AddSingleton<IExecutionProfileStore>(sp => new SqliteExecutionProfileStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddScoped<ExecutionProfileResolver>();
        builder.Services.AddScoped<ITurnExecutionProfileResolver>(sp => sp.GetRequiredService<ExecutionProfileResolver>());
        builder.Services.AddSingleton<ExecutionProfileService>();
        builder.Services.AddSingleton<PriroTec.Conductor.Dispatch.Turns.Locks.RepoRootLock>();
        builder.Services.AddSingleton<LaneTreeLock>();
        builder.Services.AddSingleton<ILocalBackendProbe, LmStudioBackendProbe>();
        builder.Services.AddSingleton<ILocalLoadedWindowReader, LmStudioLoadedWindowReader>();
        builder.Services.AddSingleton<ILocalModelLoader, LmStudioLocalModelLoader>();
        builder.Services.AddSingleton<LocalModelReservations>();
        builder.Services.AddSingleton<TurnExecutionFailureWatch>();
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton(sp => new DetachedTurnBirthScheduler(
            sp.GetRequiredService<ILogger<DetachedTurnBirthScheduler>>(), sp.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping));
        builder.Services.AddSingleton<ITurnBirthScheduler>(sp => sp.GetRequiredService<DetachedTurnBirthScheduler>());
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<DetachedTurnBirthScheduler>());
        builder.Services.AddSingleton<ITurnSessionDriver, PriroTec.Conductor.Dispatch.Turns.ClaudeTurnSessionDriver>();
        builder.Services.AddSingleton<TurnSessionHost>();
        builder.Services.AddScoped<TurnLaneSlots>();
        builder.Services.AddSingleton<TurnWaitCommandSource>(_ => TurnWaitCommandSource.Installed());
        // The take-my-seat host call (PM-2026-07-11-002): a loopback POST to the MCP host when MCP_PORT is
        // set, else a no-op — the supported turn signal joins the job's outcome log and the uniform outcome path.
        builder.Services.AddHttpClient("phase-take-over", c => c.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddSingleton<IPhaseTakeOverClient, McpPhaseTakeOverClient>();
        builder.Services.AddScoped<TurnPhaseHolderGate>();
        builder.Services.AddSingleton<ITurnCallerSocketOwner, WindowsTurnCallerSocketOwner>();
        builder.Services.AddSingleton(_ => TurnCallerSessionFiles.ForCurrentUser());
        builder.Services.AddSingleton<ITurnCallerSessionProbe, TurnCallerSessionProbe>();
        builder.Services.AddScoped<TurnOrchestrator>();
        // Accept a turn's completed output: recompute the agreed acceptance verdict and move state to accepted.
        builder.Services.AddScoped<TurnAcceptGate>();
        builder.Services.AddScoped<TurnKeyRevocation>();
        builder.Services.AddScoped<TurnAcceptService>();
        builder.Services.AddScoped<TurnUsageReporter>();
        // turn_signal step-boundary checks + the lane.wait terminal-run signal (deferred graph definitions included)
        builder.Services.AddScoped<TurnReturnSignals>();
        builder.Services.AddScoped<LaneOccupancyReader>();
        builder.Services.AddHostedService<TurnAwaitingBuildRecoveryService>();
        builder.Services.AddHostedService<TurnExecutionFailureService>();
        builder.Services.AddHostedService<TurnFinishedSweepService>();
        // Per-request caller actor identity for turn_accept / turn_cancel, including the health-ping-validated Host response key.
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped<TurnActorGate>();
    }

    /// <summary>The MCP server wiring: tool assembly, per-request context, the call filters, and build-context seeding. Detached-lifecycle hosted
    /// services and the DI registrations the MCP layer depends on are registered with their subsystems.</summary>
    private static void AddConductorMcp(this WebApplicationBuilder builder)
    {
        builder.Services.AddMcpServer(o => { o.ServerInfo = new Implementation { Name = "conductor", Version = "1.0.0" }; })
            .WithConductorHttpTransport()
            // The host-side route gate with the caps-tier tool-access floor: every
            // conductor_call_tool request is first checked against its target's authorization and capability gates;
            // destructive-annotated targets also require explicit settlement consent.
            .AddConductorCallToolGate()
            .AddConductorToolAccessGate()
            // The central turn-role floor: a caller session bearing a current turn secret invokes only the six public
            // step tools; unauthenticated direct MCP is unaffected (2026-07-09-002 directives 2+3).
            .AddConductorTurnRoleGate()
            // The retired-argument floor: a request naming a retired request-id parameter fails closed and names the clean one —
            // a compatibility escape must never end in a dead or misleading join.
            .AddConductorRetiredArgumentGate()
            // Setup is a host-mediated gate after that request-shape floor, not a tool catalog: only setup
            // status tools run while it holds, and a lane-locked host answers from the sealed guidance copy
            // without invoking a tool.
            .AddConductorSetupGate()
            .WithConductorTools();
        // The orchestrator owns concurrency for a lane's builds: the service calls both run methods under
        // one per-lane lock (IBuildOperations); the old process-local idempotency maps are gone.
        builder.Services.AddScoped<LaneBuildRequests>();
        builder.Services.AddScoped<PriroTec.Conductor.Dispatch.LaneLocks.LaneLockRequests>();
        builder.Services.AddSingleton(sp => new PriroTec.Conductor.Dispatch.LaneLocks.LaneLockService(
            sp.GetRequiredService<DispatchBuildGate>(), sp.GetRequiredService<BuildTrees>(),
            sp.GetRequiredService<ILogger<PriroTec.Conductor.Dispatch.LaneLocks.LaneLockService>>(),
            sp.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping));
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<PriroTec.Conductor.Dispatch.LaneLocks.LaneLockService>());
        builder.Services.AddSingleton<LaneCiAncestry>();
        builder.Services.AddScoped<SandboxJobRequests>(); // idempotency reservations
    }

    /// <summary>Builds subsystem: job store + service, retention and duration-trend workers, and the bounded read stores the Builds page consumes.</summary>
    private static void AddConductorBuilds(this WebApplicationBuilder builder, string dataRoot)
    {
        builder.Services.AddSingleton<DispatchBuildGate>();
        builder.Services.AddSingleton<IBuildJobStore>(sp => new SqliteBuildJobStore(
            sp.GetRequiredService<IDbConnectionFactory>(), new TurnSummaryBuildFinishedHook(), sp.GetRequiredService<ILogger<SqliteBuildJobStore>>()));
        builder.Services.AddSingleton<BuildTrees>();
        // One owner for build subject item inputs (TS-2026-10-216): the Lane Lock service and the others
        // share a run's exact resolution instead of re-resolving from shifting state. The list topology's
        // closeness question is the tree's ancestry — the verdict-item compatibility doublet is gone.
        builder.Services.AddSingleton<IBuildSubjectItemInputs, BuildSubjectItemInputs>();
        builder.Services.AddSingleton(sp =>
            new BuildService(sp.GetRequiredService<IBuildJobStore>(), sp.GetRequiredService<DispatchBuildGate>(), sp.GetRequiredService<BuildTrees>(),
                sp.GetRequiredService<IOptions<ConductorOptions>>(), Path.Combine(dataRoot, "build-results"),
                sp.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping, sp.GetRequiredService<ILogger<BuildService>>(),
                sp.GetRequiredService<IBuildSubjectItemInputs>(),
                // The configured Conductor data root: translates the unit's MCP_CONFIG_PATH mount path back to the host path.
                sp.GetRequiredService<ConductorSettings>()));
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<BuildService>());
        builder.Services.AddHostedService<BuildRetentionWorker>();
        // Persistent monthly P75 report: lock-guarded rewrite, live /Builds/stats, and lock-free /Builds/stats-report.html download.
        builder.Services.AddSingleton(new BuildDurationTrendOutput(Path.Combine(dataRoot, BuildDurationTrendWorker.ReportFile)));
        builder.Services.AddHostedService<BuildDurationTrendWorker>();
        // Bounded read models for the Builds page's newest-100 table, single-window stats/chart, and group totals.
        builder.Services.AddSingleton<BuildStatsReader>();
        builder.Services.AddSingleton<BuildGroupTotalsReader>();
    }

    /// <summary>Probe registry stores: the meta/get_* surface reads back the ledger without operator psql.</summary>
    private static void AddConductorProbeStores(this WebApplicationBuilder builder)
    {
        builder.Services.AddSingleton<IProbeRunStore>(sp => new SqliteProbeRunStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<IProbeRegisterStore>(sp => new SqliteProbeRegisterStore(sp.GetRequiredService<IDbConnectionFactory>()));
    }

    /// <summary>HTTP exception handling, redacted problem-details, and the upstream health checks.</summary>
    private static void AddConductorHttpErrors(this WebApplicationBuilder builder)
    {
        builder.Services.AddHttpClient();   // typed client the /status health check resolves (registers the HttpClient factory)
        builder.Services.AddSingleton<IProblemDetailsWriter, RedactingProblemDetailsWriter>();  // Authorization headers redacted (ADR-001)
        builder.Services.AddProblemDetails(); // PreserveAndRedact renders through the redacting writer above
        builder.Services.AddExceptionHandler<ConductorExceptionHandler>();  // typed handler maps validation failures to 4xx
    }

    /// <summary>Probe machinery: the process-wide CLI health gate, output root + local-target resolver, the argv-shape services (ECli/CCode/Review — a shared runner would
    /// emit the wrong CLI's flags for the other shapes), the axis router, run/screen/campaign services, envelope profiles, derive, fixtures,
    /// import roots (CONDUCTOR_ENV_FILE participates here, after options bind), and the screen-config reader.</summary>
    private static void AddConductorProbes(this WebApplicationBuilder builder, ConductorOptions options, string dataRoot)
    {
        builder.Services.AddSingleton(new ProbeOutputRoot(Path.Combine(dataRoot, "probe-out")));
        // The read-only Gateway client for sourcing probe registrations from agent-ops;
        // 20s timing budget per probe-ecosystem-conventions.md §13.
        builder.Services.AddHttpClient("agent-ops-read", (sp, c) =>
        {
            UseGateway(sp, c);
            c.Timeout = TimeSpan.FromSeconds(20);
        });
        // Composition mirrors probe-suite's canonical Conductor slot (ADR-009): Gateway
        // sightings first, run-export lineage the fallback, unresolvable stays distinct from missing.
        builder.Services.AddSingleton<IEvidenceRefVerifier>(sp => new CompositeEvidenceRefVerifier(
            new GatewayEvidenceRefVerifier(sp.GetRequiredService<IHttpClientFactory>(), options.EvidenceProject),
            new RunEvidenceRefVerifier(sp.GetRequiredService<IProbeRunStore>())));
        var cliHealthTimeout = options.Probes.CliHealthInitTimeoutSeconds > 0
            ? TimeSpan.FromSeconds(options.Probes.CliHealthInitTimeoutSeconds)
            : ProbeSuite.Orchestration.Cli.CliHealthCheck.DefaultInitTimeout;
        builder.Services.AddSingleton(new CliHealthGate(
            new ProbeSuite.Orchestration.Cli.CliHealthCheck(new ProbeSuite.Process.ProcessRunner()), cliHealthTimeout));
        builder.Services.AddSingleton<ProbeLocalTargetResolver>();
        builder.Services.AddSingleton<ECliProbeExecutionService>();  // one runner per shape — sharing one would emit the wrong CLI's flags for the other shapes
        builder.Services.AddSingleton<CCodeProbeExecutionService>();
        builder.Services.AddSingleton<ReviewCliProbeExecutionService>();
        builder.Services.AddSingleton<IProbeExecutionService, AxisRoutingProbeExecutionService>();
        builder.Services.AddSingleton<IProbeRunStepStore>(sp => new SqliteProbeRunStepStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<ProbeRunRunner>();
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<ProbeRunRunner>());
        builder.Services.AddSingleton<IScreenExecutionService, ScreenRoutingExecutionService>();
        builder.Services.AddSingleton<ScreenRunRunner>();
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<ScreenRunRunner>());
        builder.Services.AddSingleton<IProbeCampaignStore>(sp => new SqliteProbeCampaignStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton<MeasuredCeilingReader>();
        builder.Services.AddSingleton<MeasuredEffortReader>();
        builder.Services.AddSingleton<IMeasuredEffortSource>(sp =>
            new MeasuredEffortSource(sp.GetRequiredService<MeasuredEffortReader>()));
        builder.Services.AddSingleton<ProbeCampaignRunner>();
        _ = builder.Services.AddSingleton<IShutdownDrain>(sp => sp.GetRequiredService<ProbeCampaignRunner>());
        builder.Services.AddSingleton<IEnvelopeProfileStore>(sp => new SqliteEnvelopeProfileStore(sp.GetRequiredService<IDbConnectionFactory>()));
        // Probe run control: the process-local job registry, the shared GPU/model lock, the
        // orchestration service (off-loop launch + cancel/force-unload), and the registrations workflow skeleton.
        builder.Services.AddSingleton<ProbeJobRegistry>();
        builder.Services.AddSingleton<GpuResourceLock>();
        builder.Services.AddSingleton<ProbeRunService>();
        builder.Services.AddSingleton<ProbeRegisterService>();
        // Generosity derive (payload-contract §3.2c entailment).
        builder.Services.AddSingleton<ProbeDeriveService>();
        builder.Services.AddSingleton<IDiskSamplingReader, LmStudioDiskSamplingReader>();
        builder.Services.AddSingleton<IProbeFixtureStore>(sp => new SqliteProbeFixtureStore(sp.GetRequiredService<IDbConnectionFactory>()));
        builder.Services.AddSingleton(new ProbeFixtureWorkRoot(Path.Combine(dataRoot, "probe-fixture-work")));
        builder.Services.AddSingleton<ProbeRunFixtures>();  // validates calibration fixture refs
        builder.Services.AddSingleton<ProbeCampaignService>();
        builder.Services.AddSingleton(sp => ProbeImportRoots.For(
            sp.GetRequiredService<ProbeOutputRoot>(), options.Probes.ImportRoots, ConductorEnvFile.PathIn(dataRoot)));
        builder.Services.AddSingleton<ProbeLedgerImportService>();
        builder.Services.AddSingleton<ProbeModelListService>(); // the wizard model picker
        builder.Services.AddSingleton<IScreenConfigReader, ScreenConfigReader>();
        // Env-configured GPU tool paths (PROBE_GPU_TOOL_* / file-contract §3.25); nothing-configured,
        // enabled mode contributes the explicit mode_not_applicable row.
        builder.Services.AddSingleton(new ProbeSuite.Orchestration.Screens.GpuHeadroomReader(new ProbeSuite.Process.ProcessRunner()));
    }
}
