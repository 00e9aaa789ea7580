/*
 * Builds one system status snapshot by probing the gateway, scope gaps, tool versions on Windows
 * and WSL, sandbox prerequisites, the agent runtime kit and the local backend. The order matters:
 * the gateway call returns the identity project list that gap measurement needs, and gap
 * measurement yields the npm trigger that condition derivation consumes. The derived conditions
 * then decide whether each conditional item is probed, marked unused, or reported unmeasured.
 * Expected failures do not propagate; they become Broken or Unmeasured results or info entries,
 * with redacted text and a coded error, so the snapshot is still returned.
 */
using PriroTec.AgentCli;
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Sandbox;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Secrets;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Every optional dependency defaults to null and each null has a fallback. A null secrets store
/// reads the PAT from options. A null updater adds no update-failure suffix. A null kit or version
/// client yields an unmeasured or failure reading instead of an exception.
/// </summary>
public sealed class SystemStatusService(
    IOptions<ConductorOptions> options,
    ILaneSeatStore lanes,
    IMachineSettingsStore machine,
    IRunnerPathStore runnerPaths,
    IExecutionProfileStore profiles,
    IProfileSyncVersionReader profileSyncVersion,
    ILocalBackendProbe localBackend,
    IIdentityClient identity,
    BuildTrees buildTrees,
    StatusProbes probes,
    WorktreeScopeGaps scopeGaps,
    ClaudeWindowsInstall? windowsInstall = null,
    ConductorSecrets? secrets = null,
    ConductorSettings? settings = null,
    ProfileSyncUpdater? updater = null,
    AgentRuntimeKitService? kit = null,
    IClientVersionsClient? clientVersions = null,
    IConductorVersionReader? conductorVersion = null)
{
    /// <summary>
    /// Condition text for items needed on every installation. It is used by RequiredAsync and the
    /// gateway item, and it prefixes the profile-sync condition.
    /// </summary>
    private const string Always = "her kurulumda gerekir";

    public const string KitItemKey = "agent-runtime-kit";
    /// <summary>
    /// Re-exposes the probes' registry host constant, so callers need not reference StatusProbes
    /// directly.
    /// </summary>
    public const string RegistryHost = StatusProbes.HarborRegistry;

    /// <summary>
    /// Both the Windows and the WSL git probes pass this minimum, so the two shells are judged
    /// against the same threshold.
    /// </summary>
    public static readonly Version GitMinimumVersion = new(2, 48, 0);
    /// <summary>
    /// Slot name given to every CodedPart built in ClaudeWindows, one part per distinct launch
    /// failure.
    /// </summary>
    public const string DetailSlot = "detail";

    public async Task<SystemStatusSnapshot> MeasureAsync(string trigger, CancellationToken ct)
    {
        var info = new List<StatusInfo>();
        var items = new List<StatusItem>();

        // The gateway runs first because its project list, or its failure text when the list is
        // null, is the input GapsAsync measures against.
        var (gateway, registry, registryFailure) = await GatewayAsync(ct);
        var gaps = await GapsAsync(registry, registryFailure, ct);
        info.AddRange(gaps.Info);
        // A null result means derivation failed. The text and coded error are bundled into
        // ConditionFailure so every conditional item below can explain why it was not measured.
        var conditions = Derive(gaps.Npm, info, out var failure, out var coded);
        var conditionFailure = failure is null ? null : new ConditionFailure(failure, coded);

        // One reading serves two purposes: the minimum-version item and the supported-version
        // check, so the version is read only once.
        var profileSync = await ReadProfileSyncAsync(ct);
        items.Add(ProfileSync(profileSync));
        var (limits, limitsFailure, limitsCoded) = await SupportedLimitsAsync(ct);
        items.AddRange(SupportedVersions(profileSync, limits, limitsFailure, limitsCoded));
        // A stale-limit notice can only be added when the limits were actually fetched.
        if (limits is not null && SupportedVersionStatus.StaleLimit(limits) is { } stale)
            info.Add(stale);

        // Reuses the gateway result measured above rather than calling the gateway again.
        items.Add(Item(StatusItemLabels.Gateway, "zorunlu", Always, gateway));
        items.Add(await RequiredAsync(StatusItemLabels.GitWindows,
            () => probes.VersionAsync(LaunchTarget.Windows, "git", ["--version"], GitMinimumVersion, ct)));
        items.Add(await RequiredAsync(StatusItemLabels.DotnetWindows,
            () => probes.VersionAsync(LaunchTarget.Windows, "dotnet", ["--version"], null, ct)));
        items.Add(await ConditionalAsync(StatusItemLabels.NpmWindows, conditions?.Npm, conditionFailure,
            () => probes.VersionAsync(LaunchTarget.Windows, buildTrees.NpmCommand, ["--version"], null, ct)));
        // The null-forgiving access holds because ConditionalAsync runs the probe only when the
        // trigger is non-null and active, and a non-null trigger here implies non-null conditions.
        items.Add(await ConditionalAsync(StatusItemLabels.ClaudeWindows, conditions?.WindowsSeat, conditionFailure,
            () => Task.FromResult(ClaudeWindows(conditions!))));
        items.Add(await ConditionalAsync(StatusItemLabels.Wsl, conditions?.Wsl, conditionFailure,
            () => probes.WslReachAsync(ct)));
        // The WSL Claude path is resolved inside the lambda, so launch defaults are read only when
        // the WSL seat condition is active.
        items.Add(await ConditionalAsync(StatusItemLabels.ClaudeWsl, conditions?.WslSeat, conditionFailure,
            () => probes.VersionAsync(LaunchTarget.Wsl,
                LaunchDefaults.Of(options.Value, machine, runnerPaths).ClaudePath, ["--version"], null, ct)));
        items.Add(await ConditionalAsync(StatusItemLabels.DotnetWsl, conditions?.WslSeat, conditionFailure,
            () => probes.VersionAsync(LaunchTarget.Wsl, "dotnet", ["--version"], null, ct)));
        items.Add(await ConditionalAsync(StatusItemLabels.GitWsl, conditions?.WslSeat, conditionFailure,
            () => probes.VersionAsync(LaunchTarget.Wsl, "git", ["--version"], GitMinimumVersion, ct)));
        items.AddRange(await SandboxAsync(conditions, conditionFailure, ct));
        items.Add(await ConditionalAsync(StatusItemLabels.LmStudio, conditions?.Local, conditionFailure,
            () => LocalBackendAsync(ct)));

        // Condition info is appended last. The info order is therefore gap info, any derivation
        // failure, any stale-limit notice, then the conditions' own notes.
        if (conditions is not null)
            info.AddRange(conditions.Info);

        return new SystemStatusSnapshot(DateTimeOffset.UtcNow, trigger, items, info, gaps.Suggestions,
            WithLanes(gaps.Records));
    }

    /// <summary>
    /// Attaches lane seats to each scope matrix. An empty list is returned as is, without loading
    /// lanes at all.
    /// </summary>
    private IReadOnlyList<ScopeRecordMatrix> WithLanes(IReadOnlyList<ScopeRecordMatrix> records)
    {
        if (records.Count == 0) return records;

        LanesConfig? seats;
        string? failure = null;
        CodedError? coded = null;
        try
        {
            // A load failure does not abort. Each matrix is attached with null seats plus the
            // redacted failure text and code, so the lane gap stays visible.
            seats = lanes.Load();
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            seats = null;
            failure = Describe(ex);
            coded = CodedError.From(ex);
        }
        return records.Select(m => ScopeRecordLanes.Attach(m, seats, failure, coded)).ToList();
    }

    /// <summary>
    /// Only failures accepted by ExpectedFailures are caught; anything else propagates out of
    /// MeasureAsync.
    /// </summary>
    private async Task<ScopeGapReport> GapsAsync(IdentityProjectList? registry, string? registryFailure, CancellationToken ct)
    {
        try
        {
            return await scopeGaps.MeasureAsync(registry, registryFailure, ct);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // The replacement report carries one failure info, no suggestions, an npm trigger
            // built with a true flag and the coded error, and no records.
            var failure = $"proje klonlari okunamadi ({Describe(ex)})";
            var coded = CodedError.From(ex).Redacted();
            // Olcum yapilamamak "bosluk yok" DEGILDIR: sonuc PASIF sayilamaz, tetikleyen nedeniyle etiketlenir.
            return new ScopeGapReport(
                [StatusInfo.Failure("bosluk-olculemedi", $"worktree-scopes bosluklari OLCULEMEDI: {failure}", coded)],
                [],
                new StatusTrigger(true, $"build plani OLCULEMEDI: {failure}; kosul pasif sayilmadi") { Coded = coded },
                []);
        }
    }

    /// <summary>Kosul turetimi (seatler + profiller) okunamaz olabilir; o hata ACIKCA raporlanir, sonuc uydurulmaz.</summary>
    private StatusConditions? Derive(StatusTrigger npm, List<StatusInfo> info, out string? failure, out CodedError? coded)
    {
        try
        {
            // Both out values are cleared before the call so they are assigned on the success
            // path; the catch overwrites them.
            failure = null;
            coded = null;
            return Derive(npm);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // The failure is also pushed into the caller's info list, so it appears once as info
            // and again on each conditional item through ConditionFailure.
            failure = $"kosul turetilemedi: config okunamadi ({Describe(ex)})";
            coded = CodedError.From(ex).Redacted();
            info.Add(StatusInfo.Failure("kosul-olculemedi", failure, coded));
            return null;
        }
    }

    /// <summary>
    /// Reads lanes, launch defaults, a profile snapshot and the sandbox switch on every call. Any
    /// exception from these reads goes to the caller; only the wrapper above catches expected ones.
    /// </summary>
    private StatusConditions Derive(StatusTrigger npm) => StatusConditions.Derive(
        lanes.Load(), LaunchDefaults.Of(options.Value, machine, runnerPaths), profiles.Snapshot(), npm,
        SandboxSwitch.Of(machine, options.Value), windowsInstall);

    /// <summary>
    /// Derives conditions without a gap measurement by supplying a fixed trigger built with a false
    /// flag. Unlike MeasureAsync, config-read failures propagate to the caller here.
    /// </summary>
    public StatusConditions? SandboxConditions() => Derive(new StatusTrigger(false, "olculmedi"));

    public Task<bool?> HarborStoredAsync(LaunchTarget shell, CancellationToken ct)
        => probes.HarborStoredAsync(shell, ct);

    /// <summary>Saglayici dogrulamasi icin login shell'in GERCEK dondurdugu deger dizisi.</summary>
    internal Task<IReadOnlyList<string>?> HarborStoredValuesAsync(LaunchTarget shell, CancellationToken ct)
        => probes.HarborStoredValuesAsync(shell, ct);

    /// <summary>
    /// Produces one Harbor item per sandbox shell. A healthy probe is replaced by the login-failed
    /// result when that shell is in loginFailed, while non-healthy results are kept unchanged.
    /// </summary>
    public async Task<IReadOnlyList<StatusItem>> MeasureHarborAsync(StatusConditions conditions,
        IReadOnlySet<LaunchTarget> loginFailed, CancellationToken ct)
    {
        var items = new List<StatusItem>();
        foreach (var shell in conditions.SandboxShells)
        {
            var result = await probes.HarborAsync(shell, ct);
            if (result.State == "saglikli" && loginFailed.Contains(shell))
                result = HarborIdentityCodes.LoginFailed(ShellName(shell));

            items.Add(SandboxItem(StatusItemLabels.Harbor, "on-gereksinim", conditions, shell, result));
        }
        return items;
    }

    /// <summary>
    /// Every value other than Wsl maps to "windows".
    /// </summary>
    public static string ShellName(LaunchTarget shell)
        => shell == LaunchTarget.Wsl ? "wsl" : "windows";

    /// <summary>
    /// The label function receives the shell name, and the sandbox condition's reason becomes the
    /// item's condition text.
    /// </summary>
    private static StatusItem SandboxItem(Func<string, StatusLabel> label, string kind,
        StatusConditions conditions, LaunchTarget shell, ProbeResult result)
        => Item(label(ShellName(shell)), "kosullu-etkin", conditions.Sandbox.Reason, result, kind);

    /// <summary>
    /// Maps the profile-sync verdict to three states. An unread version gives Unmeasured; version
    /// at or above the minimum gives Healthy; below it gives Broken with the update command. For
    /// example, reading 1.2 against minimum 1.4 reports Broken with "1.2 &lt; minimum 1.4".
    /// </summary>
    private StatusItem ProfileSync(ProfileSyncVersionReading reading)
    {
        var updateCommand = ProfileSyncUpdater.UpdateCommandOf(options.Value.ProfileSync);
        var verdict = ProfileSyncRunner.EvaluateMachineVersion(reading);
        // The condition text states the threshold that the verdict used, so the item and the
        // verdict always show the same minimum.
        var condition = $"{Always}; esik {verdict.Minimum} (calisma klasoru Uygula/Esitle ayni esigi kullanir; acilis "
            + "guncellemesi esikten bagimsiz en son surumu kurar)";

        var probe = !verdict.Measured
            ? ProbeResult.Unmeasured($"surum okunamadi: {verdict.Reading.Evidence}{LastUpdateFailure()}")
            : verdict.Satisfied
                ? ProbeResult.Healthy($"{verdict.Reading.Version} >= {verdict.Minimum} ({verdict.Reading.Evidence})"
                    + LastUpdateFailure())
                : ProbeResult.Broken(
                    $"{verdict.Reading.Version} < minimum {verdict.Minimum}{verdict.Reason}; "
                    + $"guncelleme: {updateCommand}{LastUpdateFailure()}");

        return Item(StatusItemLabels.ProfileSync, "zorunlu", condition, probe, "on-gereksinim");
    }

    private async Task<ProfileSyncVersionReading> ReadProfileSyncAsync(CancellationToken ct)
    {
        try { return await profileSyncVersion.ReadAsync(ct); }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex, ct))
        {
            // A caught failure becomes a reading with no version and the exception message as its
            // evidence.
            return new ProfileSyncVersionReading(null, ex.Message);
        }
    }

    /// <summary>Client-versions panosu olmadan suruklenmis sozlesmeyi DENETLENDI diye gostermek en kotu hatadir —
    /// okunamadiginda sebebi de tasiyan CodedError gider (sessiz dususun kapanmasi).</summary>
    private async Task<(SupportedClientVersions? Limits, string? LimitsFailure, CodedError? LimitsCoded)> SupportedLimitsAsync(CancellationToken ct)
    {
        // Without a client, limits are null and the text explains why. No coded error is attached
        // in this case.
        if (clientVersions is null)
            return (null, "desteklenen surum istemcisi bu kurulumda bagli degil", null);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source adds the probe timeout on top of the caller's token, so either one can
        // cancel the request.
        cts.CancelAfter(probes.Timeout);
        try
        {
            return (await clientVersions.GetAsync(cts.Token), null, null);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token is not cancelled, meaning the timeout fired. A
            // cancellation by the caller itself is not caught and propagates.
            return (null, $"agent-ops client-versions {probes.Timeout.TotalSeconds:0} sn icinde cevap vermedi",
                CodedError.FromFailure(ex, true));
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            return (null, $"agent-ops client-versions: {Describe(ex)}", CodedError.From(ex).Redacted());
        }
    }

    private IEnumerable<StatusItem> SupportedVersions(ProfileSyncVersionReading profileSync,
        SupportedClientVersions? limits, string? limitsFailure, CodedError? limitsCoded)
    {
        // Without a reader, a reading with a null version and an explanatory evidence text stands
        // in, so the item is still produced.
        var reading = conductorVersion?.Read()
            ?? new ConductorVersionReading(null, "Conductor surum okuyucusu bu kurulumda bagli degil");
        // Both supported-version items are classed as warnings, and their conditions state that
        // they stop no work.
        yield return Item(StatusItemLabels.ConductorVersion, "zorunlu",
            "her kurulumda; uyaridir, hicbir isi durdurmaz",
            SupportedVersionStatus.Conductor(reading, limits, limitsFailure, limitsCoded), "uyari");
        yield return Item(StatusItemLabels.ProfileSyncSupported, "zorunlu",
            "her kurulumda; uyaridir, hicbir isi durdurmaz",
            SupportedVersionStatus.ProfileSync(profileSync, limits, limitsFailure, ProfileSyncUpdater.UpdateCommandOf(options.Value.ProfileSync), limitsCoded),
            "uyari");
    }

    /// <summary>
    /// Returns an empty string when there is no updater, no attempt yet, a successful attempt, or
    /// an "unmeasured" outcome. Otherwise it returns a suffix with trigger, time, outcome and
    /// summary for the profile-sync detail.
    /// </summary>
    private string LastUpdateFailure()
    {
        var last = updater?.Last;
        if (last is null || last.Succeeded || last.Outcome == "unmeasured") return string.Empty;
        return $"; son guncelleme denemesi ({last.Trigger}, {last.At:yyyy-MM-dd HH:mm:ss}Z) "
            + $"{last.Outcome}: {last.Summary}";
    }

    /// <summary>
    /// The third tuple value is the failure text, which MeasureAsync forwards to gap measurement
    /// whenever the registry is null.
    /// </summary>
    private async Task<(ProbeResult Result, IdentityProjectList? Registry, string? Failure)> GatewayAsync(CancellationToken ct)
    {
        var gateway = options.Value.Gateway;
        string? apiBase;
        string? pat;
        try
        {
            // The secret store, when present, overrides the PAT from options.
            pat = secrets is null ? gateway.Pat : secrets.Get(SecretKeys.GatewayPat);
            apiBase = ConductorSettings.ApiBaseOf(settings, options.Value);
        }
        catch (ConductorException ex)
        {
            // Only ConductorException is caught around the secret and base reads, and its message
            // is redacted before use.
            var failure = "gateway PAT'i okunamadi: " + SecretRedaction.Apply(ex.Message);
            return (ProbeResult.Broken(failure), null, failure);
        }

        // Both a base URL and a non-blank PAT are required; a whitespace-only PAT counts as
        // missing.
        if (apiBase is null || string.IsNullOrWhiteSpace(pat))
        {
            var missing = $"gateway koku ({MachineSettingKeys.Home} > 'gateway.api.base') ve/veya "
                + $"gateway PAT'i ({SecretKeys.GatewayPat.Home}) ayarli degil";
            return (ProbeResult.Broken(missing), null, missing);
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(probes.Timeout);
        try
        {
            var registry = await identity.ListProjectsAsync(cts.Token);
            // Healthy detail includes the project count, e.g. "identity 12 proje dondu" for twelve
            // projects.
            return (ProbeResult.Healthy($"{apiBase} erisilebilir; identity {registry.Items.Count} proje dondu"),
                registry, null);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A timeout is reported as Unmeasured, not Broken, because the gateway did not answer
            // within the timeout rather than rejecting the request.
            var timedOut = $"{apiBase}: {GatewayResponseClassifier.Of(ex, true).Message} "
                + $"({probes.Timeout.TotalSeconds:0} sn)";
            return (ProbeResult.Unmeasured(timedOut), null, timedOut);
        }
        catch (Exception ex) when (ex is HttpRequestException or ConductorException)
        {
            // HTTP and Conductor failures are classified into a code. The result is Broken with
            // that code attached, and params default to empty when the classifier gives none.
            var verdict = GatewayResponseClassifier.Of(ex, false);
            var broken = $"{apiBase}: [{verdict.Code}] {SecretRedaction.Apply(verdict.Message)}";
            return (ProbeResult.Broken(broken) with
            {
                Coded = new CodedError(verdict.Code, verdict.Params ?? ErrorParams.Of())
            }, null, broken);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // Other expected failures give Unmeasured with the redacted message.
            var unmeasured = $"{apiBase}: {SecretRedaction.Apply(ex.Message)}";
            return (ProbeResult.Unmeasured(unmeasured), null, unmeasured);
        }
    }

    private async Task<ProbeResult> LocalBackendAsync(CancellationToken ct)
    {
        // Probed with a null argument. Ok maps to Healthy, a measured failure to Broken, and
        // anything else to Unmeasured.
        var reading = await localBackend.ProbeAsync(null, ct);
        return reading.Ok
            ? ProbeResult.Healthy(reading.Detail)
            : reading.Measured
                ? ProbeResult.Broken(reading.Detail)
                : ProbeResult.Unmeasured(reading.Detail);
    }

    private static ProbeResult ClaudeWindows(StatusConditions conditions)
    {
        // Failures are deduplicated by ordinal message, so two launches failing with the same text
        // yield one entry and one coded part.
        var failures = conditions.WindowsLaunches
            .Where(l => !l.Ok)
            .Select(l => l.Failure!)
            .DistinctBy(f => f.Message, StringComparer.Ordinal)
            .ToList();
        if (failures.Count > 0)
        {
            return ProbeResult.Broken(string.Join("; ", failures.Select(f => f.Message))) with
            {
                Parts = failures
                    .Select(f => CodedPart.Of(DetailSlot, null, CodedError.From(f), f.Message))
                    .ToList()
            };
        }
        // With no failures, the detail lists distinct paths, each with its resolved version when
        // known. An empty launch list gives Healthy with an empty detail.
        return ProbeResult.Healthy(string.Join("; ", conditions.WindowsLaunches
            .Select(l => l.ClaudePath + (l.ResolvedVersion is null ? "" : $" ({l.ResolvedVersion})"))
            .Distinct()));
    }

    private async Task<IReadOnlyList<StatusItem>> SandboxAsync(StatusConditions? conditions,
        ConditionFailure? conditionFailure, CancellationToken ct)
    {
        (Func<string, StatusLabel> Label, string Kind, Func<LaunchTarget, Task<ProbeResult>> Probe)[] kinds =
        [
            (StatusItemLabels.Docker, "on-gereksinim", shell => probes.DockerDaemonAsync(shell, ct)),
            (StatusItemLabels.Harbor, "on-gereksinim", shell => probes.HarborAsync(shell, ct)),
            (StatusItemLabels.AgentRuntimeLeak, "uyari", shell => probes.LeakedResourcesAsync(shell, ct)),
        ];

        var items = new List<StatusItem>();
        foreach (var kind in kinds)
        {
            // When conditions are missing or sandbox is inactive, each kind yields a single item.
            // Its throwing probe never runs, because ConditionalAsync returns before probing on a
            // null or inactive trigger.
            if (conditions?.Sandbox is not { Active: true })
            {
                // The label is built with a null shell name since no shell applies here.
                items.Add(await ConditionalAsync(kind.Label(null!), conditions?.Sandbox, conditionFailure,
                    () => throw new InvalidOperationException("pasif kosul olculmez"), kind.Kind));
                continue;
            }

            // When sandbox is active, probes run one after another, one item per kind and shell.
            foreach (var shell in conditions.SandboxShells)
                items.Add(SandboxItem(kind.Label, kind.Kind, conditions, shell, await kind.Probe(shell)));
        }

        // The kit gets a single item gated on the sandbox condition, whatever the number of
        // shells.
        items.Add(await ConditionalAsync(StatusItemLabels.AgentRuntimeKit, conditions?.Sandbox, conditionFailure,
            () => KitAsync(ct)));
        return items;
    }

    private async Task<ProbeResult> KitAsync(CancellationToken ct)
    {
        if (kit is null) return ProbeResult.Unmeasured("kit servisi bu kurulumda bagli degil.");
        var verification = await kit.VerifyAsync(ct);
        // When the verification carries a code, it is shown in brackets ahead of the detail.
        var detail = verification.Code is null
            ? verification.Detail
            : $"[{verification.Code}] {verification.Detail}";
        var result = verification.Verdict switch
        {
            AgentRuntimeKitVerdict.Verified => ProbeResult.Healthy(detail),
            AgentRuntimeKitVerdict.Failed => ProbeResult.Broken(detail),
            _ => ProbeResult.Unmeasured(detail)
        };
        // A verified result without its own code gets "sandbox.kit.verified"; otherwise an uncoded
        // result is returned without Coded.
        var code = verification.Code ?? (verification.Verified ? "sandbox.kit.verified" : null);
        return code is null ? result : result with
        {
            Coded = new CodedError(code,
                verification.Params ?? ErrorParams.Of())
        };
    }

    /// <summary>
    /// Prefers the coded message of ConductorException; either text is redacted.
    /// </summary>
    private static string Describe(Exception ex)
        => SecretRedaction.Apply(ex is ConductorException conductor ? conductor.CodedMessage : ex.Message);

    /// <summary>
    /// Always probes, using the every-installation condition text.
    /// </summary>
    private static async Task<StatusItem> RequiredAsync(StatusLabel label, Func<Task<ProbeResult>> probe)
        => Item(label, "zorunlu", Always, await probe());

    /// <summary>
    /// A null trigger means derivation failed, so the item is Unmeasured and carries the failure
    /// text and code. An inactive trigger gives an unused item without probing. Otherwise the probe
    /// runs.
    /// </summary>
    private static async Task<StatusItem> ConditionalAsync(StatusLabel label, StatusTrigger? trigger,
        ConditionFailure? conditionFailure, Func<Task<ProbeResult>> probe, string kind = "on-gereksinim")
    {
        if (trigger is null)
        {
            var reason = conditionFailure?.Text ?? "kosul turetilemedi";
            return Item(label, "kosullu-etkin", reason,
                ProbeResult.Unmeasured(reason) with { Coded = conditionFailure?.Coded }, kind, conditionFailure?.Coded);
        }

        if (!trigger.Active)
        {
            // Unused items have null state detail, and only the trigger's redacted params are
            // exposed.
            return Labeled(new StatusItem(label.Key, label.Group, label.Title.Text, label.Measures.Text, kind,
                "kullanilmiyor", trigger.Reason, null, null)
            {
                ConditionCode = trigger.Coded?.Code,
                ConditionParams = trigger.Coded?.Redacted().Params
            }, label);
        }

        return Item(label, "kosullu-etkin", trigger.Reason, await probe(), kind, trigger.Coded);
    }

    /// <summary>
    /// Condition and detail text, coded params and every detail part are redacted before they enter
    /// the item.
    /// </summary>
    private static StatusItem Item(StatusLabel label, string cls, string condition, ProbeResult result,
        string kind = "on-gereksinim", CodedError? conditionCoded = null)
    {
        var item = new StatusItem(label.Key, label.Group, label.Title.Text, label.Measures.Text, kind, cls,
            SecretRedaction.Apply(condition), result.State, SecretRedaction.Apply(result.Detail))
        {
            DetailCode = result.Coded?.Code,
            DetailParams = result.Coded?.Redacted().Params,
            DetailParts = result.Parts?.Select(p => p.Redacted()).ToList(),
            ConditionCode = conditionCoded?.Code,
            ConditionParams = conditionCoded?.Redacted().Params
        };
        return Labeled(item, label);
    }

    /// <summary>
    /// Copies the title and measures codes and params from the label onto the item.
    /// </summary>
    private static StatusItem Labeled(StatusItem item, StatusLabel label) => item with
    {
        TitleCode = label.Title.Code,
        TitleParams = label.Title.Params,
        MeasuresCode = label.Measures.Code,
        MeasuresParams = label.Measures.Params
    };

    /// <summary>
    /// Pairs the derivation failure text with its redacted code for reuse across conditional items.
    /// </summary>
    private sealed record ConditionFailure(string Text, CodedError? Coded);
}
