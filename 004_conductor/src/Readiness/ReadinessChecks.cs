/*
 * Turns already-resolved readings into readiness report entries (ReadinessCheck) for lane seats,
 * launch targets, the app checkout, phase code areas, area mismatch scans, the Claude executable
 * and execution profiles. Each method maps its input's state onto Ok, Warning, Unmeasured or
 * Broken, and attaches a key, a scope label ("proje", "yuva", "profil" or "makine"), a subject, a
 * code, a message and a coded fix hint. The asynchronous path runs from MeasurePhaseAreaAsync
 * through FitAreaAsync, which hands LaneAreaCoverage.FitAsync a deferred ReadHomeAsync call;
 * PhaseArea then turns the resulting fit into a check. Profile checks run each model slot through
 * SlotFailure, which turns a thrown ConductorException into an error value. The class holds no
 * mutable state; only the string constants are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Discovery;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Probes;

namespace PriroTec.Conductor.Readiness;

/// <summary>
/// Dispatch&apos;in okuduğu kayıtların, çalışan ayarın ve seçilen profilin teşhisi. Her kalem
/// ayrı ayrı okunur; geçeni de olumsuz olanıyla aynı raporda listelenir.
/// </summary>
public static class ReadinessChecks
{
    /// <summary>
    /// Keys name the kind of entry a check writes, not a single entry: every area mismatch item is
    /// reported under AreaMismatchKey, and profile keys get a suffix from Slug.
    /// </summary>
    public const string SeatKey = "yuva.kayit";
    public const string LaunchKey = "yuva.launch";
    public const string AppKey = "proje.app";
    public const string ProfileKey = "profil.cozum";
    public const string PhaseAreaKey = "faz.alan";
    public const string PhaseAreaResolutionKey = "faz.alan-cozumu";
    /// <summary>
    /// This slot name is used three ways: as a message placeholder, as the name of the coded part
    /// that carries the underlying failure, and as a param name in PhaseArea, so the text, the
    /// parts and the params all line up.
    /// </summary>
    public const string FailureSlot = "failure";
    public const string AreaMismatchKey = "proje.alan-uyusmazligi";
    /// <summary>
    /// Any launch whose resolution carries a failure reports this code, whatever the failure's own
    /// code is; that own code goes into the reasonCode param built by Wrapped.
    /// </summary>
    public const string LaunchUnresolvedCode = "turn.dispatch.launch.target.unresolved";

    /// <summary>
    /// Kullanıcının seçtiği faz alanının çözümü: ölçülen alan, ölçülemeyen alan ya da kırık çözüm.
    /// </summary>
    public static ReadinessCheck PhaseAreaResolved(PhaseCodeArea area, PhaseAreaResolution resolution)
    {
        var areaText = area.ToString();
        var how = CodedText.Of("turn.readiness.fix.phase.area", ConductorMessages.Text("turn.readiness.phase.area#fix"));
        // A measured Area passes even if the resolution also has other fields set. The Unmeasured
        // flag is only looked at when no area was measured.
        if (resolution?.Area is { } measured)
        {
            return ReadinessCheck.Ok(PhaseAreaKey, "proje", areaText, ConductorMessages.Text("turn.readiness.phase.area#ok", ("area", measured.Describe())), how);
        }

        if (resolution is { Unmeasured: true })
        {
            return ReadinessCheck.Unmeasured(PhaseAreaKey, "proje", areaText, resolution.Code, ConductorMessages.Text("turn.readiness.phase.area#unmeasured", (FailureSlot, resolution.Failure ?? "")), how);
        }

        // Any other resolution is Broken. An empty candidate list is stored as null, so the check
        // carries no Candidates at all rather than an empty list.
        return ReadinessCheck.Broken(PhaseAreaKey, "proje", areaText, resolution!.Code, resolution.Failure, how) with
        {
            Candidates = resolution.Candidates.Count == 0 ? null : resolution.Candidates,
            Call = resolution.Call,
        };
    }

    /// <summary>
    /// This fix is shared by the unmeasured entry and the passing entry of AreaMismatches;
    /// individual mismatch warnings use MismatchSiteFix instead.
    /// </summary>
    public static CodedText AreaMismatchFix => CodedText.Of("turn.readiness.fix.area.mismatch", ConductorMessages.Text("turn.readiness.area.mismatch#fix"));

    /// <summary>
    /// Only the exact site "sihirbaz" selects the wizard code; any other site value selects the
    /// panel code. The text always comes from CodeAreaFixSites.Describe.
    /// </summary>
    private static CodedText MismatchSiteFix(string site) => CodedText.Of(
        site == "sihirbaz" ? "turn.readiness.fix.area.mismatch.wizard" : "turn.readiness.fix.area.mismatch.panel",
        CodeAreaFixSites.Describe(site));

    public static IReadOnlyList<ReadinessCheck> AreaMismatches(string project, CodeAreaMismatchReport report)
    {
        // Ölçülemeyen tarama ölçüsüzlüktür, "kaçak yok" değil.
        if (!report.Measured)
        {
            // Returns a single unmeasured entry. The coded failure becomes a part only when the
            // report carries one; otherwise WithParts gets an empty list.
            return [ReadinessCheck.Unmeasured(
                        AreaMismatchKey,
                        "proje",
                        project,
                        "turn.phase.area.unmeasured",
                        ConductorMessages.Text("turn.readiness.area.mismatch#unmeasured", (FailureSlot, report.Failure ?? "")),
                        AreaMismatchFix)
                    .WithParts(report.FailureCoded is null
                        ? []
                        : [CodedPart.Of(FailureSlot, null, report.FailureCoded, report.Failure ?? "")])];
        }

        // A measured scan with no items yields a single passing entry.
        if (report.Items.Count == 0)
        {
            return [ReadinessCheck.Ok(
                        AreaMismatchKey,
                        "proje",
                        project,
                        ConductorMessages.Text("turn.readiness.area.mismatch#ok"),
                        AreaMismatchFix)];
        }

        // Returns one warning per item, all under the same key and told apart by subject. The text
        // is Kind and Text joined by ": ", so kind "K" with text "T" gives "K: T".
        return report.Items.Select(item => ReadinessCheck.Warning(
                    AreaMismatchKey,
                    "proje",
                    item.Subject,
                    item.Code,
                    item.Kind + ": " + item.Text,
                    MismatchSiteFix(item.FixSite))).ToList();
    }

    /// <summary>
    /// The on-demand path is used twice: once in the localized fix text and again as a named
    /// parameter of the coded fix.
    /// </summary>
    private static CodedText SeatsFix => CodedText.Of("turn.readiness.fix.seat", ConductorMessages.Text("turn.readiness.seat#fix", ("path", LaneSeatIdentity.OnDemandPath)), ("path", LaneSeatIdentity.OnDemandPath));

    private static CodedText AppFix => CodedText.Of("turn.readiness.fix.app", ConductorMessages.Text("turn.readiness.app#fix"));

    private static CodedText ProfileFix => CodedText.Of("turn.readiness.fix.profile", ConductorMessages.Text("turn.readiness.profile#fix"));

    /// <summary>
    /// Bir şeridin yuvadaki kaydı. Kaydı olmayan şerit kırıktır; kapalı yuva dispatch yolunda
    /// kırık, başka yerde uyarıdır.
    /// </summary>
    public static ReadinessCheck Seat(LanesConfig seats, string project, string lane, bool forDispatch)
    {
        // A missing seat is reported before any role lookup, with the seats file path passed to
        // the error.
        var seat = seats.Find(project, lane);
        if (seat is null)
        {
            var fail = TurnErrors.LaneUnregistered(project, lane, seats.SourcePath);
            return ReadinessCheck.Broken(SeatKey, "yuva", lane, fail.Code, fail.Message, SeatsFix).WithError(fail);
        }

        // The role is resolved only once the seat is known to exist. It feeds both the disabled
        // warning text and the passing text.
        var role = LaneRoleResolver.Resolve(seats, project, lane);
        if (seat.IsDisabled)
        {
            var disabled = TurnErrors.LaneDisabled(project, lane, seats.SourcePath);
            // forDispatch sets the severity. On the dispatch path a disabled seat is Broken with
            // the error's own message; elsewhere it is a Warning whose text names the resolved
            // role. Both attach the same disabled error.
            var held = forDispatch
                ? ReadinessCheck.Broken(SeatKey, "yuva", lane, disabled.Code, disabled.Message, SeatsFix)
                : ReadinessCheck.Warning(SeatKey, "yuva", lane, disabled.Code, ConductorMessages.Text("turn.readiness.seat#disabled", ("role", role.Role)), SeatsFix);
            return held.WithError(disabled);
        }

        // When the seat has no profile, the profile fragment is an empty string, so the passing
        // text simply leaves it out.
        return ReadinessCheck.Ok(SeatKey, "yuva", lane, ConductorMessages.Text("turn.readiness.seat#ok", ("role", role.Role), ("source", role.Source), ("profile", seat.Profile is null ? "" : ConductorMessages.Text("turn.readiness.seat#part.profile", ("profile", seat.Profile)))), SeatsFix);
    }

    private static CodedText AreasFix => CodedText.Of("turn.readiness.fix.area", ConductorMessages.Text("turn.readiness.area#fix", ("path", LaneSeatIdentity.OnDemandPath)), ("path", LaneSeatIdentity.OnDemandPath));

    private static CodedText LegacyLaneFix => CodedText.Of("turn.readiness.fix.legacy.lane", ConductorMessages.Text("turn.readiness.legacy.lane#fix", ("where", LaneSeatLedger.Home)));

    /// <summary>
    /// Alanı olmayan eski şerit kaydının geçiş uyarısı; alanı olan şerit için kalem yoktur.
    /// </summary>
    public static ReadinessCheck? LegacyLane(LaneSeat seat)
    {
        // Any seat with at least one area produces no entry; callers get null and skip it.
        if (seat.Areas.Count > 0)
        {
            return null;
        }

        // The area param is present with a null value. This differs from the Unset case in
        // PhaseArea, which passes the phase area's text.
        return ReadinessCheck.Warning(
                LegacyLaneKey,
                "yuva",
                seat.Lane,
                "turn.lane.areas.unset",
                ConductorMessages.Text("turn.readiness.legacy.lane"),
                LegacyLaneFix)
            .WithParams(("area", null));
    }

    public const string AreaKey = "yuva.alan";
    public const string LegacyLaneKey = "yuva.eski";
    public const string ClaudeExeKey = "makine.claude-exe";

    public static ReadinessCheck PhaseArea(string lane, IReadOnlyList<LaneAreaSelector> areas, PhaseCodeArea area, LaneAreaFit fit)
    {
        // The home note is empty unless the area is scoped and the fit reports both a home and a
        // source, with a home that differs from the area key.
        var home = RealAreaNote(area, fit.Home, fit.Source);
        // An empty selector list shows a fixed "empty" fragment instead of an empty join.
        var named = areas.Count == 0 ? ConductorMessages.Text("turn.readiness.lane.area#part.empty") : Names(areas);
        var areaText = area.ToString();
        // lanes is the raw string array used for params, while named is the comma-joined text used
        // in messages. found collects every fit field for the Unmeasured and mismatch params.
        var lanes = areas.Select(a => a.ToString()).ToArray();
        (string Slot, object? Value)[] found = [("area", areaText), ("lanes", lanes), ("home", fit.Home), ("source", fit.Source), (FailureSlot, fit.Failure)];

        // Covered is the only passing kind. Unset and ScopeRequired are Broken with their own
        // codes and a reduced param set. Unmeasured keeps the coded failure as a part. Any other
        // kind becomes a Broken area mismatch whose text includes the home note.
        return fit.Kind switch
        {
            LaneAreaFitKind.Covered => ReadinessCheck.Ok(AreaKey, "yuva", lane, ConductorMessages.Text("turn.readiness.lane.area#covered", ("area", area), ("home", home), ("lanes", named)), AreasFix),
            LaneAreaFitKind.Unset => ReadinessCheck.Broken(AreaKey, "yuva", lane, "turn.lane.areas.unset", ConductorMessages.Text("turn.lane.areas.unset", ("area", area)), AreasFix)
                .WithParams(("area", areaText)),
            LaneAreaFitKind.ScopeRequired => ReadinessCheck.Broken(AreaKey, "yuva", lane, "turn.phase.scope.required", ConductorMessages.Text("turn.phase.scope.required", ("area", area), ("lanes", named)), CodedText.Of("turn.readiness.fix.phase.scope.required", ConductorMessages.Text("turn.phase.scope.required#fix")))
                .WithParams(("area", areaText), ("lanes", lanes)),
            LaneAreaFitKind.Unmeasured => ReadinessCheck.Unmeasured(AreaKey, "yuva", lane, "turn.lane.area.mismatch", ConductorMessages.Text("turn.lane.area.mismatch#unmeasured", ("area", area), ("lanes", named), (FailureSlot, fit.Failure ?? "")), AreasFix)
                .WithParams(found)
                .WithParts(fit.FailureCoded is null ? [] : [CodedPart.Of(FailureSlot, null, fit.FailureCoded, fit.Failure ?? "")]),
            _ => ReadinessCheck.Broken(AreaKey, "yuva", lane, "turn.lane.area.mismatch", ConductorMessages.Text("turn.lane.area.mismatch", ("area", area), ("home", home), ("lanes", named)), AreasFix)
                .WithParams(found),
        };
    }

    /// <summary>Hazırlık sorgusu: şeridin alanlarının faz alanına uyumunu ölçüp teşhise çevirir.</summary>
    public static async Task<ReadinessCheck> MeasurePhaseAreaAsync(string lane, IReadOnlyList<LaneAreaSelector> areas, PhaseCodeArea area, Func<string, string, Task<PhaseAreaHome>> home)
        => PhaseArea(lane, areas, area, await FitAreaAsync(areas, area, home));

    /// <summary>Ev notu: yalnız kapsamlı alanda, ev ve kaynağı bilinen ve alanın kendisi olmayan evde yazılır.</summary>
    public static string RealAreaNote(PhaseCodeArea area, string? home, string? source = null)
    {
        // An unscoped area never gets a note, whatever home was found.
        if (!area.HasScope)
        {
            return "";
        }

        // The comparison with the area key ignores case, so home "Core" for key "core" gives no
        // note. A missing home or source also gives no note.
        if (home is not null && source is not null && !string.Equals(home, area.Key, StringComparison.OrdinalIgnoreCase))
        {
            return ConductorMessages.Text("turn.readiness.real.area#part.note", ("home", home), ("scope", area.Scope.Trim()), ("source", source));
        }

        return "";
    }

    /// <summary>
    /// The home lookup is passed as a delegate, so LaneAreaCoverage.FitAsync decides whether and
    /// when ReadHomeAsync runs.
    /// </summary>
    public static Task<LaneAreaFit> FitAreaAsync(IReadOnlyList<LaneAreaSelector> areas, PhaseCodeArea area, Func<string, string, Task<PhaseAreaHome>> home)
        => LaneAreaCoverage.FitAsync(areas, area, () => ReadHomeAsync(area, home));

    /// <summary>
    /// Kod alanının evini okur; beklenen bir hata ölçülemeyen ev notuna ve kodlu hataya çevrilir.
    /// </summary>
    public static async Task<PhaseAreaHome> ReadHomeAsync(PhaseCodeArea area, Func<string, string, Task<PhaseAreaHome>> home)
    {
        try
        {
            // App and scope are trimmed before the caller's lookup receives them.
            return await home(area.App.Trim(), area.Scope.Trim());
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // Only exceptions that ExpectedFailures accepts are converted; any other exception
            // propagates. The returned home carries just the unmeasured note and the coded error
            // built from the exception.
            var note = ConductorMessages.Text("turn.readiness.real.area#unmeasured", ("error", ConductorException.Describe(ex)));
            return new PhaseAreaHome(null, note, null) { FailureCoded = CodedError.From(ex) };
        }
    }

    private static string Names(IEnumerable<LaneAreaSelector> areas) => string.Join(", ", areas.Select(a => a.ToString()));

    /// <summary>
    /// A non-null Failure always gives Broken with LaunchUnresolvedCode and the failure's text,
    /// plus reason and reasonCode params from Wrapped. Both branches build the same fix with the
    /// runner.target.default key; the passing text adds the version in parentheses only when it is
    /// known.
    /// </summary>
    public static ReadinessCheck Launch(LaneLaunch launch, string lane) => launch.Failure is not null
        ? ReadinessCheck.Broken(
                LaunchKey,
                "yuva",
                lane,
                LaunchUnresolvedCode,
                launch.Failure.ToString(),
                CodedText.Of("turn.readiness.fix.launch", ConductorMessages.Text("turn.readiness.launch#fix", ("seat", LaneLaunchResolver.SeatTargetHint), ("default", LaneLaunchResolver.DefaultTargetHint)), ("key", "runner.target.default")))
            .WithParams(Wrapped("reason", CodedError.From(launch.Failure), launch.Failure.Message))
        : ReadinessCheck.Ok(LaunchKey, "yuva", lane, ConductorMessages.Text("turn.readiness.launch#ok", ("target", TargetName(launch)), ("source", launch.Source), ("path", launch.ClaudePath), ("version", launch.ResolvedVersion is { } version ? " (" + version + ")" : ""), ("exe", launch.ExeSource ?? ConductorMessages.Text("turn.readiness.launch#part.exe.unknown"))), CodedText.Of("turn.readiness.fix.launch", ConductorMessages.Text("turn.readiness.launch#fix", ("seat", LaneLaunchResolver.SeatTargetHint), ("default", LaneLaunchResolver.DefaultTargetHint)), ("key", "runner.target.default")));

    /// <summary>
    /// Claude çalıştırıcı hedefinin teşhisi: çözülen yol, sürüm, exe kaynağı ve ayrıntı tek kalemde.
    /// </summary>
    public static ReadinessCheck ClaudeExe(ClaudeTargetReading reading)
    {
        // Name, runner and shell are put into the fix text and also carried as named parameters of
        // the coded fix.
        var fix = CodedText.Of("turn.readiness.fix.claude.exe", ConductorMessages.Text("turn.readiness.claude.exe#fix", ("name", reading.Name), ("runner", reading.Runner), ("shell", reading.Shell)), ("name", reading.Name), ("runner", reading.Runner), ("shell", reading.Shell));
        // With a resolved path, the detail is a composed measured line that shows the version in
        // parentheses only when known. Otherwise the reading's raw Detail is used as is.
        var detail = reading.ResolvedPath is { } resolved
            ? ConductorMessages.Text("turn.readiness.claude.exe#measured", ("path", resolved), ("version", reading.Version is { } v ? " (" + v + ")" : ""), ("exe", reading.ExeSource ?? ""), ("detail", reading.Detail ?? ""))
            : reading.Detail;
        // Only the exact statuses "ok" and "unmeasured" are matched. Any other status, null
        // included, is Broken and takes the reading's code and params; the unmeasured entry has no
        // code.
        return reading.Status switch
        {
            "ok" => ReadinessCheck.Ok(ClaudeExeKey, "makine", reading.Name, detail, fix),
            "unmeasured" => ReadinessCheck.Unmeasured(ClaudeExeKey, "makine", reading.Name, null, detail, fix),
            _ => ReadinessCheck.Broken(ClaudeExeKey, "makine", reading.Name, reading.Code, detail, fix) with
            {
                Params = reading.Params,
            },
        };
    }

    /// <summary>
    /// The target is shown as its ToString form, lowercased with invariant culture, so the output
    /// does not depend on the current culture.
    /// </summary>
    private static string TargetName(LaneLaunch launch) => launch.Target.ToString().ToLowerInvariant();

    // Hatanın mesajı ve kodu satıra eklenir; hatanın kendi parametrelerinden aynı adları taşıyanlar atlanır.
    private static (string Slot, object? Value)[] Wrapped(string name, CodedError note, string text)
    {
        // With name "reason", the list starts ("reason", text) and ("reasonCode", code), followed
        // by the error's other params in their own order. Params that already use either of those
        // names are dropped, so the first two always win.
        var values = new List<(string, object?)> { (name, text), (name + "Code", note.Code) };
        values.AddRange(note.Params.Where(p => p.Key != name && p.Key != name + "Code").Select(p => (p.Key, p.Value)));
        return [.. values];
    }

    /// <summary>
    /// Uygulama çekirdeğinin çözümü: yol bulunduysa geçer, bulunamadıysa duruma göre ölçülmemiş
    /// ya da kırıktır.
    /// </summary>
    public static ReadinessCheck App(AppCheckoutResolution resolution, string app)
    {
        // A blank or whitespace app name shows a fixed "none" text; any other name is shown
        // trimmed.
        var displayed = string.IsNullOrWhiteSpace(app) ? ConductorMessages.Text("turn.readiness.app#part.none") : app.Trim();
        // A found path passes whatever State says; the state prefixes the text, so state "s" and
        // path "p" give "s: p".
        if (resolution.Path is { } path)
        {
            return ReadinessCheck.Ok(AppKey, "proje", displayed, resolution.State + ": " + path, AppFix) with { AppState = resolution.State };
        }

        // Without a path, an Error is required here. Only the exact state "unmeasured" becomes
        // Unmeasured; every other state is Broken, and both carry the error.
        var error = resolution.Error!;
        var text = resolution.State + ": " + error.Message;
        return (resolution.State == "unmeasured"
            ? ReadinessCheck.Unmeasured(AppKey, "proje", displayed, error.Code, text, AppFix)
            : ReadinessCheck.Broken(AppKey, "proje", displayed, error.Code, text, AppFix)).WithError(error) with { AppState = resolution.State };
    }

    // Çözüm istisnayla bittiyse uygulama ölçülmemiş sayılır.
    public static ReadinessCheck AppUnmeasured(string app, Exception ex) => ReadinessCheck.Unmeasured(
            AppKey,
            "proje",
            string.IsNullOrWhiteSpace(app) ? ConductorMessages.Text("turn.readiness.app#part.none") : app.Trim(),
            (ex as ConductorException)?.Code,
            ConductorMessages.Text("turn.readiness.app#unmeasured", ("error", ConductorException.Describe(ex))),
            AppFix).WithError(ex) with { AppState = "unmeasured" };

    /// <summary>
    /// Turu koşan çözülmüş profil; yedeğe düşüldüyse nedeni de yazılır.
    /// </summary>
    public static ReadinessCheck ResolvedProfile(TurnExecutionProfile profile)
        => ReadinessCheck.Ok(
            ProfileKey,
            "profil",
            profile.Name,
            ConductorMessages.Text(
                "turn.readiness.profile#resolved",
                ("profile", profile.Describe()),
                ("source", profile.Source),
                ("fallback", profile.IsFallback ? ConductorMessages.Text("turn.readiness.profile#part.fallback", ("reason", profile.FallbackReason ?? "")) : "")),
            ProfileFix);

    /// <summary>
    /// Reddedilen profil adı profil kalemine kırık olarak yazılır.
    /// </summary>
    public static ReadinessCheck ProfileRejected(ConductorException rejection) => ReadinessCheck
        .Broken(ProfileKey, "profil", null, rejection.Code, rejection.Message, ProfileFix)
        .WithError(rejection);

    /// <summary>
    /// Bir profil adının birincil ve yedek yuvalarının teşhisi.
    /// </summary>
    public static ReadinessCheck Profile(
        string name,
        IReadOnlyList<string> origins,
        ExecutionProfileSnapshot snapshot,
        IModelConfigStore models,
        bool localCatalogEnabled,
        IMeasuredEffortSource efforts)
    {
        var fix = ProfileFix;
        // The key suffix comes from Slug over the origins, so the same profile reached through
        // different kinds of origin gets a different key. via joins the origins with "; " for the
        // messages.
        var key = "profil." + Slug(origins);
        var via = string.Join("; ", origins);
        var profile = snapshot.Find(name);
        if (profile is null)
        {
            // An unknown profile name is Broken at once, and neither slot is checked.
            return ReadinessCheck.Broken(key, "profil", name, "turn.profile.unresolved", ConductorMessages.Text("turn.readiness.profile#missing", ("via", via), ("name", name)), fix);
        }

        // The primary slot is always checked; the fallback is checked only when one is configured.
        // Both results are known before the severity is chosen.
        var primary = SlotFailure(profile.Name, "primary", profile.Primary, models, localCatalogEnabled, efforts);
        var fallback = profile.Fallback is null ? null : SlotFailure(profile.Name, "fallback", profile.Fallback, models, localCatalogEnabled, efforts);
        if (profile.Fallback is null)
        {
            // Without a fallback, a working primary is still only a Warning. A failing primary is
            // Broken, because nothing stands behind it.
            return primary is null
                ? ReadinessCheck.Warning(key, "profil", name, null, ConductorMessages.Text("turn.readiness.profile#fallback.unset", ("via", via), ("primary", profile.Primary.Describe())), fix)
                : ReadinessCheck.Broken(key, "profil", name, primary.Code, via + ": " + primary.Message, fix).WithError(primary);
        }

        // With a fallback configured: both slots fine gives Ok; one failing gives a Warning
        // carrying that slot's error; both failing gives Broken under
        // turn.profile.fallback.failed, with both messages in the text.
        return (primary, fallback) switch
        {
            (null, null) => ReadinessCheck.Ok(key, "profil", name, ConductorMessages.Text("turn.readiness.profile#ok", ("via", via), ("primary", profile.Primary.Describe()), ("fallback", profile.Fallback.Describe())), fix),
            (null, _) => ReadinessCheck.Warning(key, "profil", name, fallback!.Code, ConductorMessages.Text("turn.readiness.profile#fallback.failed", ("via", via), ("primary", profile.Primary.Describe()), ("error", fallback.Message)), fix).WithError(fallback),
            (_, null) => ReadinessCheck.Warning(key, "profil", name, primary!.Code, ConductorMessages.Text("turn.readiness.profile#primary.failed", ("via", via), ("error", primary.Message), ("fallback", profile.Fallback.Describe())), fix).WithError(primary),
            var both => ReadinessCheck.Broken(key, "profil", name, "turn.profile.fallback.failed", ConductorMessages.Text("turn.readiness.profile#both.failed", ("via", via), ("primary", both.primary!.Message), ("fallback", both.fallback!.Message)), fix),
        };
    }

    private static ConductorError? SlotFailure(string name, string slot, ModelSpec spec, IModelConfigStore models, bool localCatalogEnabled, IMeasuredEffortSource efforts)
    {
        try
        {
            // The checks run in a fixed order: launchable, effort, surface, then model
            // availability. The first ConductorException ends the chain and its Error is returned,
            // so later checks are not reported for that slot.
            ExecutionProfilePolicy.RequireTurnLaunchable(name, slot, spec, ConductorMessages.Text("turn.readiness.profile#part.where"), localCatalogEnabled);
            ExecutionProfilePolicy.RequireEffort(name, slot, spec, efforts);
            ExecutionProfilePolicy.RequireSurface(name, slot, spec);
            ExecutionProfilePolicy.RequireModelAvailable(name, slot, spec, models);
            return null;
        }
        catch (ConductorException ex)
        {
            // Only ConductorException is caught here; any other exception type propagates out of
            // the profile check.
            return ex.Error;
        }
    }

    private static string Slug(IReadOnlyList<string> origins)
    {
        // Exactly one origin equal to the default gives "varsayilan". A default origin mixed with
        // others falls through to the prefix tests below.
        if (origins.Count == 1 && origins[0] == ProfileOrigins.Default)
        {
            return "varsayilan";
        }

        // If every origin has the override prefix the result is "override"; if every origin has
        // the seat prefix it is "yuva"; any mix gives "baglar". An empty list also gives
        // "override", because All is true for an empty sequence.
        return origins.All(o => o.StartsWith(ProfileOrigins.OverridePrefix, StringComparison.Ordinal))
            ? "override"
            : origins.All(o => o.StartsWith(ProfileOrigins.SeatPrefix, StringComparison.Ordinal)) ? "yuva" : "baglar";
    }
}
