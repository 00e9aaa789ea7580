/*
 * Runs a device-authorization flow for planned credential items and keeps the latest flow view in
 * `current`, guarded by `gate`. StartAsync rejects the call if an unexpired pending flow exists,
 * then plans the items, sends them with a fresh public key to the identity device client, and
 * publishes a pending view. After that it hands the key and plan to PollAsync on the thread pool;
 * DrainAsync waits on that task through `Running`. Finish and Update change the view only while
 * its id still matches, so work from an older flow cannot overwrite a newer one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Sandbox;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>
/// Cihaz yetkilendirme akisini yurutur: planlanan kalemler icin yetki ister, dogrulama adresini
/// sunar ve akisin son durumunu tutar.
/// </summary>
public sealed partial class CredentialProvisioningService : IShutdownDrain
{
    public static readonly TimeSpan SlowDownStep = TimeSpan.FromSeconds(5);

    private readonly Lock gate = new();
    /// <summary>
    /// Defaults to Task.Delay on the injected TimeProvider, so a fake clock or a supplied delegate
    /// controls every pause.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> wait;
    /// <summary>
    /// The latest flow, including finished ones, so Current still shows the final status after the
    /// flow ends; read and replaced only under gate.
    /// </summary>
    private CredentialFlowView? current;

    public CredentialProvisioningService(
        IServiceScopeFactory scopes,
        TimeProvider time,
        ILogger<CredentialProvisioningService> logger,
        CancellationToken stopping = default,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.scopes = scopes;
        this.time = time;
        this.logger = logger;
        this.stopping = stopping;
        wait = delay ?? ((span, ct) => Task.Delay(span, time, ct));
    }

    /// <summary>
    /// The poll task of the most recently published flow; each successful StartAsync replaces it.
    /// </summary>
    internal Task? Running { get; private set; }

    public async Task DrainAsync(CancellationToken cancellationToken)
    {
        // Re-reads Running on every pass, so a flow started during draining is also awaited. Poll
        // failures are swallowed, but once the drain token is cancelled the filter fails and the
        // cancellation escapes.
        while (Running is { } running && !running.IsCompleted)
        {
            try
            {
                await running.WaitAsync(cancellationToken);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }
    }

    public CredentialFlowView? Current { get { lock (gate) return current; } }

    public Task<CredentialFlowView> StartAsync(CredentialFlowEntry entry, CancellationToken ct)
        => StartAsync(entry, slots: null, ct);

    /// <summary>
    /// Upstream error with no HTTP status, carrying the unrecognised status text as a parameter.
    /// </summary>
    internal static ConductorException UnknownStatus(string status) => ConductorException.Upstream(
        "credential.device.status.unknown",
        $"Teslim sorgusu bilinmeyen durum dondu: '{status}'.",
        null,
        null,
        null,
        ErrorParams.Of(("status", status)));

    /// <summary>
    /// Explains an empty plan. It takes the first skipped catalog-gap slot and its first reason
    /// part, and collects every excluded reason part. It returns one of four codes: the gap's own
    /// code, catalog.excluded, plan.excluded or plan.empty. Example: if slot a excludes projects
    /// [y, x] and slot b excludes [x], then slots becomes [a, b] and projects becomes [x, y].
    /// </summary>
    internal static ConductorException EmptyPlan(CredentialPlan plan)
    {
        var gap = plan.Skipped.FirstOrDefault(s => ResolvableParentRoles.IsCatalogGapKey(s.Slot));
        var gapReason = gap?.ReasonParts is [var reason, ..] ? reason : null;
        var excluded = plan.Skipped
            .SelectMany(s => s.ReasonParts.Where(p => p.Code == "credential.skip.excluded")
                .Select(p => (s.Slot, p)))
            .ToList();
        var slots = excluded.Select(e => e.Slot).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // A projects parameter that is not a string sequence counts as empty.
        var projects = excluded.SelectMany(e => e.p.Params.GetValueOrDefault("projects") as IEnumerable<string> ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        var excludedDetail = string.Join("; ", excluded.Select(e => $"{e.Slot}: {e.p.Text}"));
        if (gapReason is { Code: var gapCode })
        {
            var hardReason = $"Akisa girecek yuva yok: {gap!.Slot}: {gapReason.Text}";
            // With a gap and no exclusions, the gap's own code is used and all of its parameters
            // except role are kept.
            if (excluded.Count == 0)
                return ConductorException.Rejected(gapCode, $"{hardReason}.",
                    null, ErrorParams.Of(
                        [("slot", gap.Slot),
                         .. gapReason.Params.Where(kv => kv.Key != "role").Select(kv => (kv.Key, kv.Value))]));
            return ConductorException.Rejected("credential.plan.catalog.excluded", $"{hardReason}; {excludedDetail}.",
                null, ErrorParams.Of(
                    ("slot", gap.Slot),
                    ("detail", gapReason.Params.GetValueOrDefault("detail")),
                    ("where", gapReason.Params.GetValueOrDefault("where")),
                    ("slots", slots),
                    ("projects", projects)));
        }
        if (excluded.Count == 0)
            return ConductorException.Rejected("credential.plan.empty", "Akisa girecek yuva yok (esleme ve yuva kayitlarina bakin).");
        return ConductorException.Rejected("credential.plan.excluded", $"Akisa girecek yuva yok: {excludedDetail}.",
            null, ErrorParams.Of(("slots", slots), ("projects", projects)));
    }

    public async Task<CredentialFlowView> StartAsync(
        CredentialFlowEntry entry, IReadOnlyCollection<string>? slots, CancellationToken ct)
    {
        // Checked before any network work; a pending flow past its expiry does not block a new
        // one. The lock cannot be held across the awaits below.
        lock (gate)
        {
            // Ayni hat zaten ilerliyorsa yeni akis baslatilmaz; eski hat surer (sessiz iptal yok).
            if (current?.Status == "pending" && current.ExpiresAt > time.GetUtcNow())
                throw ConductorException.Conflict(
                    "credential.flow.pending",
                    $"Bekleyen bir akis var (kod {current.UserCode}, {current.ExpiresAt:HH:mm:ss} UTC'ye kadar). " +
                    "Onaylayin ya da surenin dolmasini bekleyin.",
                    null,
                    ErrorParams.Of(("userCode", current.UserCode), ("expiresAt", current.ExpiresAt)));
        }

        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var settings = services.GetRequiredService<ConductorSettings>();
        // Fails before planning when no gateway base is configured.
        var apiBase = settings.ApiBase() ?? throw ConductorException.Rejected(
            "credential.gateway.base.missing", $"Gateway koku ayarli degil; once {MachineSettingKeys.Home} > 'gateway.api.base' yazin.");
        var plan = await services.GetRequiredService<CredentialPlanner>().PlanAsync(entry, slots, ct);
        if (plan.Items.Count == 0) throw EmptyPlan(plan);

        var installationId = InstallationId(services.GetRequiredService<IMachineSettingsStore>());
        // Its public key goes into the authorize request. It is disposed here if authorization
        // throws; on success, ownership passes to PollAsync.
        var key = new DeviceFlowKey();
        DeviceAuthorizeResult authorized;
        try
        {
            authorized = await services.GetRequiredService<IIdentityDeviceClient>().AuthorizeAsync(
                new DeviceAuthorizeBody(
                    new(plan.Hostname, plan.Platform, installationId, plan.MachineId),
                    plan.Items.Select(i => new DeviceItemBody(
                        i.Kind, i.Properties.ProfileSlug,
                        i.Slot.ServerResolvesProjects ? null : i.Properties.Projects, i.Properties.ActorRole,
                        i.KeyId,
                        i.Properties.SelectedScopes.Count > 0 ? i.Properties.SelectedScopes : null,
                        i.LifetimeSeconds)).ToList(),
                    key.PublicKey),
                ct);
        }
        catch
        {
            key.Dispose();
            throw;
        }

        // Expiry is measured from this timestamp, e.g. 12:00:00 plus ExpiresIn 900 gives 12:15:00.
        var startedAt = time.GetUtcNow();
        var verification = VerificationUri(apiBase, authorized.VerificationUri);
        var view = new CredentialFlowView(
            Guid.NewGuid().ToString("N"),
            "pending",
            authorized.UserCode,
            verification,
            $"{verification}{(verification.Contains('?') ? '&' : '?')}user_code={Uri.EscapeDataString(authorized.UserCode)}",
            startedAt,
            startedAt.AddSeconds(authorized.ExpiresIn),
            null,
            plan,
            Array.Empty<CredentialItemResult>(),
            null, null, null, null);
        lock (gate)
        {
            // Repeats the check because another StartAsync may have published a pending flow
            // during the awaits; the later caller disposes its key and gets a conflict with null
            // code and expiry.
            if (current?.Status == "pending" && current.ExpiresAt > startedAt)
            {
                key.Dispose();
                throw ConductorException.Conflict(
                    "credential.flow.pending", "Bekleyen bir akis ayni anda baslatildi.",
                    null,
                    ErrorParams.Of(("userCode", null), ("expiresAt", null)));
            }
            current = view;
        }

        // The poller receives this flow's id and expiry, so its updates land only while this view
        // is current.
        Running = Task.Run(() => PollAsync(view.Id, view.ExpiresAt, authorized, key, plan));
        return view;
    }

    /// <summary>
    /// Prefers the error code carried by a typed exception and falls back to a generic code with
    /// the exception type and message.
    /// </summary>
    public static CodedError FailureOf(Exception ex) => CodedError.FromTyped(ex)
        ?? CodedError.Of("credential.flow.failed",
            ("exceptionType", ex.GetType().Name), ("message", ex.Message));

    /// <summary>
    /// True for cancellation not caused by service stop, for upstream errors with no status or a
    /// status of 500 or above (503 yes, 404 no), and for HTTP transport failures.
    /// </summary>
    private bool Unmeasured(Exception ex) => ex switch
    {
        TaskCanceledException => !stopping.IsCancellationRequested,
        ConductorException { Kind: ConductorErrorKind.Upstream } c => c.UpstreamStatus is null or >= 500,
        HttpRequestException => true,
        _ => false
    };

    /// <summary>
    /// If a quiescer is registered, first reopens admission for each work-folder item with a key
    /// id. Without renew items it finishes plainly; otherwise it records each renew as unconfirmed
    /// in the slot store and finishes with an error listing their key ids.
    /// </summary>
    private void FinishUnconfirmed(string id, string status, CredentialPlan plan, ICredentialSlotStore slots)
    {
        // The scope is disposed before the finish, so the quiescer is not used past this block.
        using (var scope = scopes.CreateScope())
        {
            var quiescer = scope.ServiceProvider.GetService<ISandboxKeyQuiescer>();
            if (quiescer is not null)
                foreach (var item in plan.Items.Where(i =>
                             i.Slot.Kind == CredentialSlotKind.WorkFolder &&
                             !string.IsNullOrEmpty(i.KeyId)))
                    quiescer.ReopenAdmission(item.KeyId!);
        }

        var renews = plan.Items.Where(i =>
            i.Slot.Kind == CredentialSlotKind.WorkFolder && i.Kind == "renew" &&
            !string.IsNullOrEmpty(i.KeyId)).ToList();
        if (renews.Count == 0)
        {
            Finish(id, status);
            return;
        }

        foreach (var r in renews)
            slots.RecordRenewUnconfirmed(r.Slot.Key, r.KeyId!);
        var keys = string.Join(", ", renews.Select(i => i.KeyId));
        Finish(id, status, v => v with
        {
            ErrorCode = "credential.flow.renew.unconfirmed",
            ErrorParams = ErrorParams.Of(
                ("keyIds", renews.Select(i => i.KeyId!).ToArray()),
                ("status", status)),
            Error = $"Calisma klasoru PAT'inin renew kalemi ({keys}) onaylanmadan akis bitti ({status}). Key panelden iptal " +
                    "edildiyse identity onayi pat.renew.revoked ile reddeder ve akis yalniz sure dolumuyla biter. Sonraki Apply key'i klasorun PAT dosyasindan yeniden olcer: key identity'de gecerli degilse ya da olculemiyorsa (dosya yok ya da okunamiyor) renew etmez, replace planlar (eski key iptal edilip yeni PAT basilir); key gecerliyse yeniden renew planlanabilir."
        });
    }

    /// <summary>
    /// The optional change runs first and the status and finish time are applied last, so the
    /// change cannot override them.
    /// </summary>
    private void Finish(
        string id, string status,
        Func<CredentialFlowView, CredentialFlowView>? change = null)
        => Update(id, v => (change?.Invoke(v) ?? v) with { Status = status, FinishedAt = time.GetUtcNow() });

    private void Update(string id, Func<CredentialFlowView, CredentialFlowView> change)
    {
        lock (gate)
        {
            // An update for an id that is no longer current is dropped silently.
            if (current?.Id == id) current = change(current);
        }
    }

    /// <summary>
    /// Reuses the stored id; only when it is missing or empty is a new 32-hex-digit id generated
    /// and saved.
    /// </summary>
    private static string InstallationId(IMachineSettingsStore machine)
    {
        const string key = "credentials.installation.id";
        var value = machine.Get(key);
        if (!string.IsNullOrEmpty(value)) return value;

        value = Guid.NewGuid().ToString("N");
        machine.Set(key, value);
        return value;
    }

    /// <summary>verification_uri mutlak ve http(s) ise oldugu gibi doner; degilse gecit tabaninin
    /// kokune gore cozulur.</summary>
    internal static string VerificationUri(string apiBase, string verificationUri)
    {
        // An absolute http or https URI is returned unchanged; anything else is resolved against
        // the gateway root.
        if (Uri.TryCreate(verificationUri, UriKind.Absolute, out var absolute) &&
            (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            return absolute.ToString();
        var root = new Uri(new Uri(apiBase).GetLeftPart(UriPartial.Authority) + "/");
        return new Uri(root, verificationUri.TrimStart('/')).ToString();
    }

    /// <summary>
    /// Assigned in the constructor; the null! initialisers only satisfy nullability analysis.
    /// </summary>
    private readonly IServiceScopeFactory scopes = null!;
    private readonly TimeProvider time = null!;
    private readonly ILogger<CredentialProvisioningService> logger = null!;
    /// <summary>
    /// The service-stop token, used by Unmeasured to tell shutdown cancellation apart from other
    /// cancellations.
    /// </summary>
    private readonly CancellationToken stopping;
}
