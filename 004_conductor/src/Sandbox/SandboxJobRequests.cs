using System.Text.Json;
using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Mcp;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Sandbox;

/// <summary>The three MCP verbs: resolve the caller, do, and return a trim view.</summary>
public sealed class SandboxJobRequests
{
  /// <summary>The box's own MCP subtree, dot-prefixed and never compiled in: the agent's <c>rg .agent-runtime-jobs</c> covers the guide and every job at once.</summary>
  public const string JobsDirName = ".agent-runtime-jobs";

  private readonly SandboxJobService jobs;
  private readonly McpToolAccess access;
  private readonly IWorkFolderStore folders;
  private readonly IHttpContextAccessor http;
  private readonly IOptions<ConductorOptions> options;
  private readonly SandboxGuideService guides;
  private readonly SandboxSettings sandbox;

  public SandboxJobRequests(
    SandboxJobService jobs, McpToolAccess access, IWorkFolderStore folders, IHttpContextAccessor http,
    IOptions<ConductorOptions> options, SandboxGuideService guides, SandboxSettings sandbox)
  {
    this.jobs = jobs;
    this.access = access;
    this.folders = folders;
    this.http = http;
    this.options = options;
    this.guides = guides;
    this.sandbox = sandbox;
  }

  /// <summary>The guide, optionally collapsed to one tool's body - the whole list is long and the model usually wants one.</summary>
  public SandboxGuideView Guide(string? tool)
  {
    string? role = ResolveCaller("read_sandbox_guide").Role;
    SandboxGuide current = guides.Read();
    IReadOnlyList<SandboxGuideServer> servers = current.References
      .Select(r => new SandboxGuideServer(r.Server, r.Import, r.ToolNames.Count))
      .ToList();

    string? wanted = tool?.Trim();
    if (string.IsNullOrEmpty(wanted))
      return new SandboxGuideView(current.Version, JobsDirName + "/_guide/README.md", guides.Compose(current, role), current.ReferenceNote, servers, null, null);

    var found = current.FindTool(wanted);
    if (found is null)
      throw ConductorException.NotFound(
        "sandbox.guide.tool.not.found",
        current.References.Count == 0
          ? ConductorMessages.Text("sandbox.guide.tool.not.found#no.reference", ("name", wanted), ("note", current.ReferenceNote))
          : ConductorMessages.Text("sandbox.guide.tool.not.found", ("name", wanted), ("servers", string.Join(", ", servers.Select(s => s.Server)))));

    using JsonDocument body = JsonDocument.Parse(found.Value.Json);
    return new SandboxGuideView(current.Version, JobsDirName + "/_guide/README.md", null, current.ReferenceNote, servers, found.Value.Server, body.RootElement.Clone());
  }

  public async Task<SandboxJobView> RunAsync(string? jobName, int? waitSeconds, CancellationToken cancellationToken)
  {
    var (caller, folder, _) = ResolveCaller("run_sandbox_job");
    sandbox.RequireEnabled();

    // The file must sit under the jobs tree: the subtree's own allowlist check stays the gatekeeper.
    string path = SandboxJobInput.Resolve(Path.Combine(folder, JobsDirName), (jobName ?? string.Empty).Trim());
    string? bearerToken = http.HttpContext is { } ctx ? CallerAuth.BearerTokenOf(ctx) : null;
    SandboxJobRecord record = jobs.Start(new SandboxJobRequest(caller, bearerToken ?? string.Empty, path));
    return SandboxJobViews.Default(await WaitAsync(record, waitSeconds, cancellationToken), InlineMaxBytes);
  }

  public async Task<SandboxJobView> ReadAsync(string? jobId, int? waitSeconds, CancellationToken cancellationToken, string? part = null, int? offset = null, int? limit = null)
  {
    (SandboxCaller caller, _, _) = ResolveCaller("read_sandbox_result");
    string id = (jobId ?? string.Empty).Trim();
    if (id.Length == 0)
      throw ConductorException.Rejected("sandbox.job.id.required", ConductorMessages.Text("sandbox.job.id.required"));

    string? which = PartOf(part, offset, limit);

    // A job is its caller's: another workFolder's, or another lane's, is "not found" - not a permission error to enumerate against.
    var record = jobs.Get(id);
    if (record is null || !SameCaller(record.Caller, caller))
      throw ConductorException.NotFound("sandbox.job.not.found", ConductorMessages.Text("sandbox.job.not.found", ("id", id)));

    if (!record.IsTerminal) record = await WaitAsync(record, waitSeconds, cancellationToken);
    if (which is null) return SandboxJobViews.Default(record, InlineMaxBytes);

    RequireBody(record);
    int at = offset ?? 0;
    return which == "result"
      ? SandboxJobViews.ResultPart(record, at, limit ?? InlineMaxBytes)
      : SandboxJobViews.AuditPage(record, at, limit ?? 100);
  }

  /// <summary>The configured inline cap: the most a reply ever carries whole. Read per call so a settings change lands without a restart.</summary>
  private int InlineMaxBytes => Math.Max(1, options.Value.Sandbox.ResultInlineMaxBytes);

  private static string? PartOf(string? part, int? offset, int? limit)
  {
    string which = part?.Trim() ?? string.Empty;
    if (which.Length == 0)
    {
      if (offset is not null || limit is not null)
        throw ConductorException.Rejected("sandbox.job.part.invalid", ConductorMessages.Text("sandbox.job.part.invalid#window.without.part"));
      return null;
    }
    if (which != "result" && which != "audit")
      throw ConductorException.Rejected("sandbox.job.part.invalid", ConductorMessages.Text("sandbox.job.part.invalid#name", ("part", which)));
    if (offset is < 0)
      throw ConductorException.Rejected("sandbox.job.part.invalid", ConductorMessages.Text("sandbox.job.part.invalid#offset", ("offset", offset)));
    if (limit is < 1)
      throw ConductorException.Rejected("sandbox.job.part.invalid", ConductorMessages.Text("sandbox.job.part.invalid#limit", ("limit", limit)));
    return which;
  }

  private static void RequireBody(SandboxJobRecord record)
  {
    if (record.ResultBody is not null) return;

    string why = record.IsTerminal
      ? record.ResultBytes is { } bytes
          ? ConductorMessages.Text("sandbox.job.part.unavailable#not.stored", ("bytes", bytes))
          : ConductorMessages.Text("sandbox.job.part.unavailable#no.body")
      : ConductorMessages.Text("sandbox.job.part.unavailable#not.done", ("status", record.Status.ToString().ToLowerInvariant()));
    throw ConductorException.Rejected("sandbox.job.part.unavailable", ConductorMessages.Text("sandbox.job.part.unavailable", ("id", record.Id), ("why", why)));
  }

  /// <summary>Holds the call while the job works. A cancelled query throws (the client hung up); a timeout returns the job as it stands.</summary>
  private async Task<SandboxJobRecord> WaitAsync(SandboxJobRecord record, int? waitSeconds, CancellationToken cancellationToken)
  {
    int configured = Math.Max(0, options.Value.Sandbox.ToolWaitSeconds);
    int hold = Math.Clamp(waitSeconds ?? configured, 0, configured);
    if (hold == 0) return record;

    var waited = await jobs.WaitAsync(record.Id, TimeSpan.FromSeconds(hold), cancellationToken);
    return waited ?? record;
  }

  /// <summary>Many paths, one caller: the lane-tree URL pin when there is one, else the bearer's folder record, else the 401 that says why.</summary>
  private (SandboxCaller Caller, string Folder, string? Role) ResolveCaller(string tool)
  {
    // An MCP request bound to a surface without this tool is refused, so the tool looks absent rather than denied.
    McpToolSurface surface = ConductorMcpRoutes.SurfaceOf(http.HttpContext);
    if (surface is null || !surface.Tools.Contains(tool))
      throw ConductorException.Rejected(
        "auth.scope.forbidden",
        ConductorMessages.Text("sandbox.tools.surface.forbidden", ("server", surface?.ServerName ?? ConductorMessages.Text("sandbox.tools.surface.forbidden#part.not.mcp"))));

    // Scope and entitlement first, so the caller-not-found story below only ever answers an entitled question.
    ConductorError? denial = access.DenialOf(surface, tool);
    if (denial is not null) throw denial.ToException();

    CallerIdentity identity = access.Identity;

    if (surface.ServerName == "conductor-lane")
    {
      LaneTree tree = access.LaneTree().Lane!;
      return (new SandboxCaller(SandboxCallerKind.Lane, tree.Project ?? string.Empty, tree.Lane ?? string.Empty, identity.KeyId), tree.WorktreePath, tree.Stamp?.Role);
    }

    WorkFolder? folder = folders.List().FirstOrDefault(f => string.Equals(f.KeyId, identity.KeyId, StringComparison.Ordinal));
    if (folder is null)
      throw ConductorException.Rejected("sandbox.job.key.unrecorded", ConductorMessages.Text("sandbox.job.key.unrecorded#no.folder", ("keyId", identity.KeyId)));
    if (folder.IsDesktop)
      throw ConductorException.Rejected("sandbox.job.key.unrecorded", ConductorMessages.Text("sandbox.job.key.unrecorded#desktop"));

    string project = folder.Projects.FirstOrDefault() ?? string.Empty;
    return (new SandboxCaller(SandboxCallerKind.WorkFolder, project, folder.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), identity.KeyId), folder.Path, folder.Role);
  }

  // A work folder's project does not take part in its identity; a lane's does.
  private static bool SameCaller(SandboxCaller a, SandboxCaller b)
  {
    return a.Kind == b.Kind && string.Equals(a.Address, b.Address, StringComparison.OrdinalIgnoreCase)
      && (a.Kind == SandboxCallerKind.WorkFolder || string.Equals(a.Project, b.Project, StringComparison.OrdinalIgnoreCase));
  }
}
