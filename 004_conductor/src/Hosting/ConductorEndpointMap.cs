/*
 * Builds the Conductor web host's request pipeline and its route table as extension methods on
 * WebApplication. UseConductorPipeline sets the middleware order: exception handling, the
 * /conductor path base, the host and origin guard, the dashboard, and then caller authentication.
 * The guard is inline middleware that answers a rejected request with a 403 ProblemDetails and
 * does not call the next stage. MapConductorEndpoints binds verbs and route templates to static
 * handlers. It chains requirement helpers such as RequireOperator, RequireTurnRole,
 * RequireConductorSetup or RequireLaneKey onto the routes that need them, and registers the probe
 * routes last.
 */
using System.Net.Http.Json;
using PriroTec.ChildProcess;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.LaneLocks;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.SessionCosts;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Issues;
using PriroTec.Conductor.Mcp;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Pending;
using PriroTec.Conductor.Readiness;
using PriroTec.Conductor.Sandbox;
using PriroTec.Conductor.Status;
using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Provisioning;
using PriroTec.Conductor.Settings.Secrets;
using PriroTec.Conductor.Work;
using PriroTec.ProbeSuite.Orchestration.Screens;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// The class holds no state. Its members are linked only because UseConductorPipeline calls
/// UseConductorHostGuard and MapConductorEndpoints calls MapConductorProbeEndpoints at its end.
/// </summary>
public static class ConductorEndpointMap
{
    /// <summary>Conductor Web Host'un Ayaga Hazir Middleware zinciri.</summary>
    public static WebApplication UseConductorPipeline(this WebApplication app)
    {
        // Registered first so that it wraps every later middleware and handler, which means an
        // exception thrown in the guard, the dashboard, caller auth or an endpoint reaches it.
        app.UseExceptionHandler();
        // Moves a leading /conductor segment from Request.Path into PathBase, so the route
        // templates below are written without it. For example, GET /conductor/health is matched as
        // /health. A request without that prefix keeps its path unchanged.
        app.UsePathBase("/conductor");
        // Runs before the dashboard and caller auth, so a request from a disallowed host or a
        // rejected state-changing origin is refused before either of them sees it.
        app.UseConductorHostGuard();
        app.UseConductorDashboard();
        // Last middleware in this chain; the endpoints mapped by MapConductorEndpoints execute
        // after it.
        app.UseConductorCallerAuth();
        // Returns the same app instance, so the call can be chained with MapConductorEndpoints.
        return app;
    }

    public static WebApplication UseConductorHostGuard(this WebApplication app)
    {
        // Each request gets two checks in a fixed order, the host first and then the method/origin
        // check. Failing either one ends the request inside this delegate.
        app.Use(async (ctx, next) =>
        {
            // The guard judges the raw Host header value, port included. A rejection writes a 403
            // with code request.host.forbidden and a localized detail taken from
            // ConductorMessages.
            if (!LocalHostGuard.IsAllowed(ctx.Request.Host.Value))
            {
                await ConductorExceptionHandler.WriteAsync(
                    ctx,
                    Forbidden(
                        "request.host.forbidden",
                        ConductorMessages.Text("host.request.host.forbidden")));
                // Returning without awaiting next short-circuits the pipeline, so no later
                // middleware or endpoint runs for this request.
                return;
            }
            // Mutating (state-changing) istekler Origin/Sec-Fetch-Site ile loopback'e sinirlanir — caller-auth'tan ONCE.
            if (!LocalHostGuard.IsStateChangeAllowed(ctx.Request.Method, ctx.Request.Headers.Origin, ctx.Request.Headers["Sec-Fetch-Site"])) { await ConductorExceptionHandler.WriteAsync(ctx, Forbidden("request.origin.forbidden", "State degistiren istek yalniz loopback kaynaktan (dashboard) kabul edilir; cross-site istek reddedildi.")); return; }
            // Reached only when both the host check and the state-change check pass.
            await next();
        });
        return app;
    }

    /// <summary>
    /// Builds the 403 body used by both guard checks. The machine-readable code goes into Title and
    /// the human text into Detail, so a client sees, for example, Title request.origin.forbidden
    /// with Status 403.
    /// </summary>
    private static ProblemDetails Forbidden(string code, string detail) =>
        new() { Title = code, Status = StatusCodes.Status403Forbidden, Detail = detail };

    public static WebApplication MapConductorEndpoints(this WebApplication app)
    {
        // Delegates to an extension that registers its own routes ahead of the table below.
        app.MapLocalAnthropicProxy();
        // Only this route and the link route below carry AllowAnonymous endpoint metadata; no
        // other route in this table adds it.
        app.MapGet("/health", HealthEndpoints.GetHealth).AllowAnonymous();
        // The ticket arrives as a path segment; for example, /auth/link/abc yields ticket = abc.
        app.MapGet("/auth/link/{ticket}", DashboardSessionEndpoints.GetLink).AllowAnonymous();
        app.MapGet("/system-status", SystemStatusEndpoints.GetStatus);
        // RequireOperator is chained onto operator-only actions, while plain reads such as
        // /system-status above carry no such requirement.
        app.MapPost("/profile-sync/update", ProfileSyncEndpoints.PostUpdate).RequireOperator();
        app.MapPost("/sandbox/kit/refresh", SandboxKitEndpoints.PostRefresh).RequireOperator();
        app.MapPost("/sandbox/harbor/login", HarborLoginEndpoints.PostLogin).RequireOperator();
        app.MapPost("/sandbox/harbor/logout", HarborLoginEndpoints.PostLogout).RequireOperator();
        // Preview routes carry no RequireOperator, but the matching apply routes do. A caller can
        // therefore compute a scope edit or wizard result without being allowed to commit it.
        app.MapPost("/system-status/scope-edits/preview", SystemStatusEndpoints.PostScopeEditPreview);
        app.MapPost("/system-status/scope-edits/apply", SystemStatusEndpoints.PostScopeEditApply).RequireOperator();
        app.MapGet("/system-status/scope-wizard/project", SystemStatusEndpoints.GetScopeProjectWizard);
        app.MapPost("/system-status/scope-wizard/project/preview", SystemStatusEndpoints.PostScopeProjectWizardPreview);
        app.MapPost("/system-status/scope-wizard/project/apply", SystemStatusEndpoints.PostScopeProjectWizardApply).RequireOperator();
        app.MapGet("/system-status/scope-wizard/app", SystemStatusEndpoints.GetScopeAppWizard);
        app.MapPost("/system-status/scope-wizard/app/preview", SystemStatusEndpoints.PostScopeAppWizardPreview);
        app.MapPost("/system-status/scope-wizard/app/apply", SystemStatusEndpoints.PostScopeAppWizardApply).RequireOperator();
        app.MapGet("/readiness", ReadinessEndpoints.GetReadiness);
        app.MapGet("/messages/panel", PanelCatalogEndpoints.Get);
        app.MapGet("/tasks", TaskBrowseEndpoints.GetTasks);
        app.MapGet("/tasks/{task}/phases", TaskBrowseEndpoints.GetPhases);
        app.MapGet("/projects", TaskBrowseEndpoints.GetProjects);
        app.MapGet("/issues/{project}", IssueEndpoints.GetIssues);
        app.MapGet("/issues/{project}/ref/{issueRef}", IssueEndpoints.GetIssueByRef);
        app.MapGet("/issues/{project}/issue", IssueEndpoints.GetIssue);
        app.MapGet("/pending", PendingEndpoints.GetPending);
        app.MapPost("/pending/read", PendingEndpoints.PostRead);
        app.MapGet("/work/overview", WorkOverviewEndpoints.Get);
        app.MapGet("/work/phase-flow", WorkPhaseFlowEndpoints.Get);
        app.MapGet("/prepare/options", PrepareEndpoints.GetOptions);
        // RequireConductorSetup is chained on the routes that start or change turn work; the read
        // routes around them don't carry it.
        app.MapPost("/prepare", PrepareEndpoints.PostPrepare).RequireConductorSetup();
        app.MapGet("/turns", TurnEndpoints.GetTurns);
        app.MapGet("/turns/{id}", TurnEndpoints.GetTurn);
        app.MapGet("/turns/{id}/events", TurnEndpoints.GetEvents);
        // RequireTurnRole takes a role name string, and each turn action names its own, such as
        // dispatch_turn for POST /turns. The dispatch and accept routes stack it with
        // RequireConductorSetup.
        app.MapGet("/turns/{id}/birth", TurnEndpoints.GetBirth).RequireTurnRole("read_turn_birth");
        app.MapPost("/turns", TurnEndpoints.PostDispatch).RequireTurnRole("dispatch_turn").RequireConductorSetup();
        // Because of the :int constraints, a non-integer task or phase number does not match this
        // route, so the request gets 404 rather than a binding error.
        app.MapDelete("/turns/phase-area-choices/{project}/{taskNumber:int}/{phaseNumber:int}", TurnEndpoints.DeletePhaseAreaChoice);
        app.MapPost("/turns/issue", TurnEndpoints.PostIssueDispatch).RequireTurnRole("dispatch_issue_turn").RequireConductorSetup();
        app.MapPost("/turns/accept", TurnEndpoints.PostAccept).RequireTurnRole("accept_turn").RequireConductorSetup();
        app.MapPost("/turns/accept/gate/rerun", TurnEndpoints.PostAcceptGateRerun).RequireTurnRole("rerun_accept_gate").RequireConductorSetup();
        app.MapPost("/turns/{id}/close", TurnEndpoints.PostClose).RequireConductorSetup();
        app.MapPost("/turns/{id}/revive", TurnEndpoints.PostRevive).RequireConductorSetup();
        app.MapPost("/turns/usage/backfill", TurnEndpoints.PostUsageBackfill);
        // Literal segments outrank parameters in ASP.NET Core routing, so GET /turns/usage reaches
        // GetUsageTotals and not GetTurn with id = usage, whatever the registration order.
        app.MapGet("/turns/usage", TurnEndpoints.GetUsageTotals);
        app.MapGet("/turns/usage/series", TurnEndpoints.GetUsageSeries);
        app.MapGet("/turns/{id}/usage", TurnEndpoints.GetUsage);
        app.MapGet("/turns/summaries/outbox", TurnEndpoints.GetSummaryOutbox);
        app.MapPost("/turns/summaries/outbox/sweep", TurnEndpoints.PostSummarySweep);
        app.MapGet("/session-costs/outbox", SessionCostEndpoints.GetOutbox);
        app.MapPost("/session-costs/outbox/sweep", SessionCostEndpoints.PostSweep);
        app.MapGet("/builds", BuildEndpoints.GetBuilds);
        app.MapGet("/builds/{id}", BuildEndpoints.GetBuild);
        // The same precedence rule applies here: /builds/stats and /builds/groups win over
        // /builds/{id}, even though {id} is registered first.
        app.MapGet("/builds/stats", BuildEndpoints.GetStats);
        app.MapGet("/builds/groups", BuildEndpoints.GetGroups);
        app.MapGet("/builds/groups/tasks", BuildEndpoints.GetTaskGroups);
        // Lane MCP routes take project and slot from the path and chain RequireLaneKey instead of
        // an operator or role requirement.
        app.MapGet("/mcp/lane/{project}/{slot}/builds/{id}", LaneBuildEndpoints.GetStatus).RequireLaneKey();
        app.MapGet("/mcp/lane/{project}/{slot}/locks/{id}", LaneLockEndpoints.GetStatus).RequireLaneKey();
        app.MapGet("/profiles", ExecutionProfileEndpoints.GetProfiles);
        app.MapGet("/profiles/rules", ExecutionProfileEndpoints.GetRules);
        app.MapPost("/profiles/rules", ExecutionProfileEndpoints.PostRule);
        // A non-numeric rule id such as /profiles/rules/abc does not match this route. It also
        // cannot fall through to /profiles/{name}, which has one segment fewer.
        app.MapPut("/profiles/rules/{id:int}", ExecutionProfileEndpoints.PutRule);
        app.MapDelete("/profiles/rules/{id:int}", ExecutionProfileEndpoints.DeleteRule);
        app.MapGet("/profiles/overrides", ExecutionProfileEndpoints.GetOverrides);
        app.MapPut("/profiles/overrides", ExecutionProfileEndpoints.PutOverride);
        app.MapDelete("/profiles/overrides", ExecutionProfileEndpoints.DeleteOverride);
        // PUT /profiles/default reaches PutDefault and not PutProfile with name = default, because
        // the literal segment outranks {name}. The same holds for DELETE.
        app.MapPut("/profiles/default", ExecutionProfileEndpoints.PutDefault);
        app.MapDelete("/profiles/default", ExecutionProfileEndpoints.DeleteDefault);
        app.MapPost("/profiles/preview", ExecutionProfileEndpoints.PostPreview);
        app.MapPut("/profiles/{name}", ExecutionProfileEndpoints.PutProfile);
        app.MapDelete("/profiles/{name}", ExecutionProfileEndpoints.DeleteProfile);
        // Delegates to an extension that adds the MCP routes at this point in the table.
        app.MapConductorMcp();
        app.MapGet("/lanes", SettingsEndpoints.GetLanes);
        app.MapGet("/lanes/occupancy", LaneOccupancyEndpoints.Get);
        app.MapPut("/lanes/{project}/{lane}", SettingsEndpoints.PutLane).RequireOperator();
        app.MapDelete("/lanes/{project}/{lane}", SettingsEndpoints.DeleteLane).RequireOperator();
        app.MapGet("/lanes/{project}/{lane}/removal", LaneRemovalPreviewEndpoints.Get).RequireOperator();
        app.MapGet("/lanes/{project}/area", LaneAreaEndpoints.Get);
        app.MapGet("/lanes/{project}/areas", LaneAreaEndpoints.GetProject);
        app.MapGet("/lanes/{project}/orphan-trees", LaneOrphanEndpoints.Get);
        app.MapPost("/lanes/{project}/orphan-trees/cleanup", LaneOrphanEndpoints.Clean).RequireOperator();
        // The same handler, Retired, serves both PUT and DELETE on this route.
        app.MapPut("/lanes/{project}/{lane}/area", LaneAreaEndpoints.Retired).RequireOperator();
        app.MapDelete("/lanes/{project}/{lane}/area", LaneAreaEndpoints.Retired).RequireOperator();
        app.MapGet("/project-checkouts", SettingsEndpoints.GetCheckouts);
        app.MapPost("/project-checkouts", SettingsEndpoints.PostCheckout);
        app.MapDelete("/project-checkouts", SettingsEndpoints.DeleteCheckout);
        app.MapPut("/project-checkouts/expected-branch", SettingsEndpoints.PutExpectedBranch);
        app.MapDelete("/project-checkouts/expected-branch", SettingsEndpoints.DeleteExpectedBranch);
        app.MapGet("/machine-settings", SettingsEndpoints.GetMachineSettings);
        app.MapPut("/machine-settings/{key}", SettingsEndpoints.PutMachineSetting);
        app.MapDelete("/machine-settings/{key}", SettingsEndpoints.DeleteMachineSetting);
        app.MapGet("/claude-targets", SettingsEndpoints.GetClaudeTargets);
        app.MapGet("/runner-paths", SettingsEndpoints.GetRunnerPaths);
        app.MapPut("/runner-paths/{runner}/{shell}", SettingsEndpoints.PutRunnerPath).RequireOperator();
        app.MapDelete("/runner-paths/{runner}/{shell}", SettingsEndpoints.DeleteRunnerPath).RequireOperator();
        app.MapGet("/claude-user-settings/cleanup-period-days", ClaudeUserSettingsEndpoints.GetCleanupPeriod);
        app.MapPut("/claude-user-settings/cleanup-period-days", ClaudeUserSettingsEndpoints.PutCleanupPeriod).RequireOperator();
        app.MapGet("/project-roots", SettingsEndpoints.GetProjectRoots);
        app.MapPut("/project-roots/{project}", SettingsEndpoints.PutProjectRoot);
        app.MapPost("/project-roots/{project}/refresh", SettingsEndpoints.RefreshProjectRoot);
        app.MapDelete("/project-roots/{project}", SettingsEndpoints.DeleteProjectRoot);
        app.MapGet("/pat-parents/status", SettingsEndpoints.GetPatParentsStatus);
        app.MapGet("/secrets/status", SecretEndpoints.GetStatus);
        app.MapPut("/secrets/{key}", SecretEndpoints.PutSecret).RequireOperator();
        app.MapDelete("/secrets/{key}", SecretEndpoints.DeleteSecret).RequireOperator();
        app.MapPut("/pat-parents/roles/{role}", SecretEndpoints.PutRoleParent).RequireOperator();
        app.MapDelete("/pat-parents/roles/{role}", SecretEndpoints.DeleteRoleParent).RequireOperator();
        app.MapDelete("/pat-parents/{project}/{role}", SecretEndpoints.DeleteParent).RequireOperator();
        app.MapPut("/pat-parents/prepare-lease", SecretEndpoints.PutPrepareLease).RequireOperator();
        app.MapDelete("/pat-parents/prepare-lease", SecretEndpoints.DeletePrepareLease).RequireOperator();
        app.MapGet("/store-migrations", SettingsEndpoints.GetStoreMigrations);
        app.MapGet("/turn-permissions", TurnPermissionEndpoints.Get);
        app.MapGet("/turn-permissions/denials", TurnPermissionEndpoints.GetDenials);
        app.MapPost("/turn-permissions/rules", TurnPermissionEndpoints.PostRule).RequireOperator();
        app.MapPut("/turn-permissions/rules/{id:int}", TurnPermissionEndpoints.PutRule).RequireOperator();
        app.MapDelete("/turn-permissions/rules/{id:int}", TurnPermissionEndpoints.DeleteRule).RequireOperator();
        app.MapGet("/work-folders", WorkFolderEndpoints.Get);
        app.MapPost("/work-folders", WorkFolderEndpoints.Post).RequireOperator();
        app.MapPut("/work-folders/{id:int}", WorkFolderEndpoints.Put).RequireOperator();
        app.MapDelete("/work-folders/{id:int}", WorkFolderEndpoints.Delete).RequireOperator();
        app.MapPost("/work-folders/{id:int}/apply", WorkFolderEndpoints.Apply).RequireOperator();
        app.MapPost("/work-folders/{id:int}/sync", WorkFolderEndpoints.Sync).RequireOperator();
        app.MapPost("/work-folders/{id:int}/local-ignore", WorkFolderEndpoints.LocalIgnore).RequireOperator();
        // Unlike the mappings read below, the provisioning status read itself requires an
        // operator.
        app.MapGet("/credential-provisioning", CredentialProvisioningEndpoints.GetStatus).RequireOperator();
        app.MapPost("/credential-provisioning/flows/machine", CredentialProvisioningEndpoints.PostMachineFlow).RequireOperator();
        app.MapPost("/credential-provisioning/flows/projects/{project}", CredentialProvisioningEndpoints.PostProjectFlow).RequireOperator();
        app.MapGet("/credential-provisioning/mappings", CredentialProvisioningEndpoints.GetMappings);
        app.MapPut("/credential-provisioning/mappings/{key}", CredentialProvisioningEndpoints.PutMapping).RequireOperator();
        app.MapDelete("/credential-provisioning/mappings/{key}", CredentialProvisioningEndpoints.DeleteMapping).RequireOperator();
        app.MapPost("/lanes/import", LaneImportEndpoints.PostImport);
        app.MapGet("/runners", ModelDiscoveryEndpoints.GetRunners);
        app.MapGet("/local-model/lmstudio", LocalModelEndpoints.GetLmStudioStatus);
        app.MapGet("/models", ModelDiscoveryEndpoints.GetModels);
        app.MapGet("/models/config", ModelDiscoveryEndpoints.GetConfig);
        app.MapPut("/models/config", ModelDiscoveryEndpoints.PutConfig);
        app.MapPost("/models/discover", ModelDiscoveryEndpoints.PostDiscover);
        // Probe routes are registered after every other entry in the table.
        app.MapConductorProbeEndpoints();
        return app;
    }

    /// <summary>
    /// Private, so probe routes can only be added through MapConductorEndpoints. None of these
    /// routes chains a requirement helper.
    /// </summary>
    private static void MapConductorProbeEndpoints(this WebApplication app)
    {
        app.MapPost("/probes/runs", ProbeRunEndpoints.PostCreate);
        app.MapPost("/probes/screens", ProbeScreenEndpoints.PostCreate);
        app.MapPost("/probes/sweeps", ProbeSweepEndpoints.PostCreate);
        // Sweep ids are unconstrained strings, unlike the :int ids used for rules and work
        // folders.
        app.MapGet("/probes/sweeps/{id}", ProbeSweepEndpoints.GetSweep);
        app.MapPost("/probes/sweeps/{id}/continue", ProbeSweepEndpoints.PostContinue);
        app.MapGet("/probes/envelope-profiles", EnvelopeProfileEndpoints.GetProfiles);
        app.MapGet("/probes/envelope-profiles/one", EnvelopeProfileEndpoints.GetProfile);
        app.MapPut("/probes/envelope-profiles", EnvelopeProfileEndpoints.PutProfile);
        app.MapDelete("/probes/envelope-profiles", EnvelopeProfileEndpoints.DeleteProfile);
        // GET and POST on /probes/runs share one template and are told apart only by HTTP method.
        app.MapGet("/probes/runs", ProbeRunEndpoints.GetRuns);
        app.MapGet("/probes/runs/{id}", ProbeRunEndpoints.GetRun);
        app.MapGet("/probes/gpu", ProbeGpuEndpoint.GetStatus);
        app.MapGet("/probes/target", ProbeTargetEndpoint.GetTarget);
        app.MapGet("/probes/register", ProbeRunEndpoints.GetRegister);
        app.MapPost("/probes/register/archive", ProbeRunEndpoints.PostArchiveCell);
        app.MapGet("/probes/ceiling", MeasuredCeilingEndpoints.GetCeiling);
        app.MapGet("/probes/effort", MeasuredEffortEndpoints.GetEffort);
        app.MapGet("/probes/recipe", SetupRecipeEndpoints.GetRecipe);
        app.MapGet("/probes/setup", SetupEndpoints.GetSetup);
        app.MapGet("/probes/sampling", DiskSamplingEndpoints.GetSampling);
        app.MapGet("/probes/roles", ProbeRunEndpoints.GetRoles);
        app.MapPost("/probes/register/backfill", ProbeRunEndpoints.PostRegisterBackfill);
        app.MapPost("/probes/derive", ProbeDeriveEndpoint.PostDerive);
        app.MapGet("/probes/scenarios", ProbeScenarioEndpoint.GetScenarios);
        app.MapGet("/probes/fixtures", ProbeFixtureEndpoints.GetFixtures);
        app.MapGet("/probes/runs/{id}/steps", ProbeStepEndpoints.GetSteps);
        app.MapPost("/probes/steps/import", ProbeStepEndpoints.PostImport);
        app.MapPost("/probes/ledger/import", ProbeLedgerImportEndpoint.PostImport);
        app.MapGet("/probes/models", ProbeModelListEndpoints.GetModels);
        app.MapPut("/probes/models/candidate", ProbeModelListEndpoints.PutCandidate);
        app.MapPost("/probes/campaigns", ProbeCampaignEndpoints.PostCreate);
        app.MapGet("/probes/campaigns", ProbeCampaignEndpoints.GetCampaigns);
        app.MapGet("/probes/campaigns/{id}", ProbeCampaignEndpoints.GetCampaign);
        app.MapPost("/probes/campaigns/{id}/decide", ProbeCampaignEndpoints.PostDecide);
        app.MapPost("/probes/campaigns/{id}/publish", ProbeCampaignEndpoints.PostPublish);
        // The literal stream segment after {id} keeps this route from colliding with GET
        // /probes/runs/{id} or /probes/runs/{id}/steps.
        app.MapGet("/probes/runs/{id}/stream", ProbeRunEndpoints.GetStream);
    }
}
