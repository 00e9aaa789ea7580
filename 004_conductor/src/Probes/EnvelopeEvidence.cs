/*
 * Checks whether an evidence reference key points at something that exists, and returns an
 * EvidenceRefCheck holding a state of Var, Yok or Dogrulanamadi plus an optional localized detail.
 * The composite verifier classifies the key with EvidenceRefPolicy. It sends run keys to the
 * run-store verifier and workspace keys to the gateway verifier, and answers any other kind with
 * Yok without a lookup. The gateway verifier sends an HTTP GET through a named client, and the run
 * verifier looks the run id up in the probe run store. Unexpected HTTP statuses and caught lookup
 * exceptions become Dogrulanamadi, so neither absence nor presence is reported without a clear
 * answer.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Messages;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PriroTec.Conductor.Probes;

/// <summary>Read-only projection of one measured profile row.</summary>
public sealed record EnvelopeProfileView(
    string ModelKey, string Arm, long? ContextLength, long? DeclaredContext, long? MaxOutput,
    string Source, string MeasuredByRunId, string EvidenceRef, string Note, DateTimeOffset UpdatedAt,
    string? NoteCode = null, IReadOnlyDictionary<string, object>? NoteParams = null);

public sealed record EnvelopeProfileListView(IReadOnlyList<EnvelopeProfileView> Profiles);

/// <summary>Indeterminate is carried alongside the two verdicts — a check that cannot reach gateway-ops
/// never fabricates absence OR presence.</summary>
public sealed record EvidenceRefCheck(EvidenceRefState State, string? Detail);

/// <summary>Resolves a workspace evidence key by asking gateway-ops whether that exact key exists
/// in the configured project.</summary>
public sealed class GatewayEvidenceRefVerifier(IHttpClientFactory factory, string project) : IEvidenceRefVerifier
{
    /// <summary>
    /// Named clients are configured by name through IHttpClientFactory, so this value must match
    /// the name the client was registered under.
    /// </summary>
    public const string ClientName = "agent-ops-read";

    public async Task<EvidenceRefCheck> CheckAsync(string key, CancellationToken ct = default)
    {
        // The path is relative, so it resolves against the base address of the named client. Both
        // parts are escaped, so a key like "a/b c" travels as "a%2Fb%20c" inside the query value.
        var path = $"agent-ops/workspace/{Uri.EscapeDataString(project)}/item"
                 + $"?key={Uri.EscapeDataString(key)}";
        try
        {
            using var client = factory.CreateClient(ClientName);
            using var response = await client.GetAsync(path, ct).ConfigureAwait(false);
            // Any 2xx status counts as a match and needs no detail.
            if (response.IsSuccessStatusCode) return new(EvidenceRefState.Var, null);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new(EvidenceRefState.Yok,
                    ConductorMessages.Text("probe.evidence.ref.not.found#workspace", ("project", project), ("key", key)));
            // Every status other than success or 404, such as 503, is reported with its numeric
            // code instead of being treated as absence.
            return new(EvidenceRefState.Dogrulanamadi,
                ConductorMessages.Text("probe.evidence.ref.unverified#workspace.status", ("status", (int)response.StatusCode)));
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex, ct))
        {
            // Only exceptions accepted by the filter land here; others propagate to the caller.
            return new(EvidenceRefState.Dogrulanamadi,
                ConductorMessages.Text("probe.evidence.ref.unverified#workspace.unread", ("error", ex.Message)));
        }
    }
}

/// <summary>Resolves <c>run/&lt;runId&gt;</c> against the local probe run store.</summary>
public sealed class RunEvidenceRefVerifier(IProbeRunStore runs) : IEvidenceRefVerifier
{
    public Task<EvidenceRefCheck> CheckAsync(string key, CancellationToken ct = default)
    {
        // A null run id means the key lacks the run shape, so the store is never consulted and the
        // "run/" prefix is named in the reply.
        var runId = PriroTec.ProbeSuite.Orchestration.EvidenceRefPolicy.RunIdOf(key);
        if (runId is null)
            return Task.FromResult(new EvidenceRefCheck(EvidenceRefState.Yok,
                ConductorMessages.Text("probe.evidence.ref.not.found#run.shape", ("key", key), ("prefix", "run/"))));
        try
        {
            // Any non-null record counts as existing.
            var exists = runs.Get(runId) is not null;
            return Task.FromResult(exists
                ? new EvidenceRefCheck(EvidenceRefState.Var, null)
                : new EvidenceRefCheck(EvidenceRefState.Yok,
                    ConductorMessages.Text("probe.evidence.ref.not.found#run", ("runId", runId))));
        }
        catch (Exception ex)
        {
            // A store that throws yields Dogrulanamadi rather than Yok.
            return Task.FromResult(new EvidenceRefCheck(EvidenceRefState.Dogrulanamadi,
                ConductorMessages.Text("probe.evidence.ref.unverified#run.store", ("error", ex.Message))));
        }
    }
}

/// <summary>Routes by key form: run references to the local store, workspace references to
/// gateway-ops. Anything else is rejected at the door.</summary>
public sealed class CompositeEvidenceRefVerifier(IEvidenceRefVerifier workspace, IEvidenceRefVerifier run) : IEvidenceRefVerifier
{
    /// <summary>
    /// The key and token pass unchanged to whichever verifier the classification picks.
    /// </summary>
    public Task<EvidenceRefCheck> CheckAsync(string key, CancellationToken ct = default) =>
        PriroTec.ProbeSuite.Orchestration.EvidenceRefPolicy.Classify(key) switch
        {
            PriroTec.ProbeSuite.Orchestration.EvidenceRefPolicy.EvidenceRefKind.Run => run.CheckAsync(key, ct),
            PriroTec.ProbeSuite.Orchestration.EvidenceRefPolicy.EvidenceRefKind.Workspace => workspace.CheckAsync(key, ct),
            _ => Task.FromResult(new EvidenceRefCheck(EvidenceRefState.Yok,
                    ConductorMessages.Text("probe.evidence.ref.not.found#shape",
                        ("key", key), ("expectation", ProbeErrors.EvidenceExpectation)))),
        };
}

/// <summary>Outcome of resolving an evidence reference to a target, or the reason it was refused.</summary>
internal readonly record struct EvidenceResolution(string? Target, string? Reason)
{
    /// <summary>
    /// Both Target and Reason are null here, unlike a resolved target or a refusal that carries a
    /// reason.
    /// </summary>
    public static readonly EvidenceResolution NotAPath = new(null, null);
}
