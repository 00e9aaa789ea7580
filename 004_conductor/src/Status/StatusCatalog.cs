using System.Collections.Generic;
using PriroTec.AgentCli;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Sandbox;

namespace PriroTec.Conductor.Status;

/// <summary>
/// Derives the snapshot's gating conditions from host configuration. Pure: no subprocess, no network.
/// Every source is host configuration a stage already read (the lane seats, the execution profiles,
/// <c>sandbox.enabled</c>, the npm probe), so the status loop judges exactly the configuration a command
/// would act on.
///
/// • The Windows toolchain is required only when some enabled seat resolves to a Windows target.
///   WSL is required when some seat resolves to WSL or a reachable profile runs on the cursor runner.
/// • Sandbox health runs either when the operator switched it on, or, when the switch is unset, when
///   some seat reaches a profile that names the <c>sandbox</c> surface.
/// • The local model runs when some seat reaches, through its execution profiles, a local slot.
/// • The npm trigger is passed through as given.
/// </summary>
public sealed record StatusConditions(
    StatusTrigger WindowsSeat,
    StatusTrigger WslSeat,
    StatusTrigger Wsl,
    StatusTrigger Sandbox,
    IReadOnlyList<LaunchTarget> SandboxShells,
    StatusTrigger Local,
    StatusTrigger Npm,
    IReadOnlyList<LaneLaunch> WindowsLaunches,
    IReadOnlyList<StatusInfo> Info)
{
    /// <summary>
    /// Failure code of a seat whose default Windows lane cannot be resolved. Such a seat is not reported
    /// as an unresolvable seat; it is still classified by its resolved target.
    /// </summary>
    public const string WindowsUnresolvedCode = "lane.launch.windows.unresolved";

    public static StatusConditions Derive(
        LanesConfig lanes,
        LaunchDefaults defaults,
        ExecutionProfileSnapshot profiles,
        StatusTrigger npm,
        SandboxSwitch sandboxSwitch,
        ClaudeWindowsInstall windowsInstall = null)
    {
        // Conditions come from host configuration ONLY — seat definitions, profiles, sandbox.enabled,
        // the npm probe — never from the lane_state working records.
        var windowsSeats = new List<string>();
        var wslSeats = new List<string>();
        var cursorProfiles = new List<string>();
        var localProfiles = new List<string>();
        var sandboxShellUsers = new List<string>();
        var sandboxShells = new SortedSet<LaunchTarget>();
        var windowsLaunches = new List<LaneLaunch>();
        var info = new List<StatusInfo>();

        foreach (var seat in lanes.Seats)
        {
            if (seat.IsDisabled) continue; // a disabled seat measures nothing

            var seatLabel = seat.Project + "/" + seat.Lane;

            // A seat whose default lane cannot be resolved is reported as a typed item rather than
            // silently ignored; only the unresolved Windows install code still classifies the seat.
            LaneLaunch defaultLaunch = LaneLaunchResolver.Resolve(defaults, lanes, seat.Project, seat.Lane, windowsInstall);
            ConductorError defaultFailure = defaultLaunch.Failure;

            if (defaultFailure is not null
                && defaultFailure.Code != WindowsUnresolvedCode)
            {
                info.Add(StatusInfo.Failure(
                    "hedefsiz-yuva",
                    seatLabel + ": hedef cozulemedi (" + defaultFailure.Code + "); yuva dispatch edilemez ve hicbir kalemi tetiklemez. " + defaultFailure.Message,
                    CodedError.From(defaultFailure)));
                continue; // no default route, no profile route from this seat — it classifies nothing
            }

            if (defaultLaunch.Target == LaunchTarget.Windows)
            {
                windowsSeats.Add(seatLabel);
                windowsLaunches.Add(defaultLaunch);
            }
            else
            {
                wslSeats.Add(seatLabel);
            }

            foreach ((string profileName, ModelSpec spec) in Reachable(seat, profiles))
            {
                string reachedVia = seatLabel + " <- " + profileName;

                if (spec.Surfaces.Contains("sandbox", StringComparer.Ordinal))
                {
                    sandboxShellUsers.Add(reachedVia);
                    sandboxShells.Add(defaultLaunch.Target); // that seat's resolved host decides the shell
                }

                if (spec.Catalog == "cursor")
                {
                    cursorProfiles.Add(reachedVia);
                }

                if (spec.IsLocal)
                {
                    localProfiles.Add(reachedVia);
                }
            }
        }

        // WSL is needed by any wsl-targeted seat and by any reachable profile on the cursor runner.
        var conditionAreas = new List<string>();
        if (wslSeats.Count > 0)     conditionAreas.Add("wsl hedefli yuva: " + Join(wslSeats));
        if (cursorProfiles.Count > 0) conditionAreas.Add("cursor runner'li profil: " + Join(cursorProfiles));

        var sandbox = Trigger(sandboxShellUsers, "sandbox yuzeyli profile ulasan etkin yuva");
        bool sandboxOn = sandboxSwitch.Written ?? sandbox.Active;
        if (sandboxOn && sandboxShells.Count == 0)
            sandboxShells.Add(sandboxSwitch.Shell);

        return new StatusConditions(
            WindowsSeat: StatusConditions.Trigger(windowsSeats, "windows hedefli etkin yuva"),
            WslSeat: StatusConditions.Trigger(wslSeats, "wsl hedefli etkin yuva"),
            Wsl: conditionAreas.Count > 0
                ? new StatusTrigger(true, string.Join("; ", conditionAreas))
                : new StatusTrigger(false, "wsl hedefli etkin yuva ve cursor runner'li profil yok"),
            Sandbox: sandboxOn
                ? (sandboxSwitch.Written == true
                    ? new StatusTrigger(true, "sandbox.enabled acik; " + sandbox.Reason)
                    : sandbox)
                : SandboxSettings.DisabledTrigger(),
            SandboxShells: sandboxOn ? sandboxShells.ToList() : new List<LaunchTarget>(),
            Local: Trigger(localProfiles, "local runner'li profile ulasan etkin yuva"),
            Npm: npm,
            WindowsLaunches: windowsLaunches,
            Info: info);
    }

    /// <summary>
    /// Profiles a seat may select: the seat's own profile declaration, else the default profile, plus
    /// every profile an override for the seat's project or a rule names. The full reachable set is the
    /// conservative choice: a profile is checked whenever it could be selected at all.
    /// </summary>
    private static IEnumerable<(string Name, ModelSpec Spec)> Reachable(
        LaneSeat seat,
        ExecutionProfileSnapshot profiles)
    {
        string root = string.IsNullOrWhiteSpace(seat.Profile) ? profiles.DefaultProfile : seat.Profile.Trim();
        var names = profiles.Overrides
            .Where(o => string.Equals(o.Project, seat.Project, StringComparison.OrdinalIgnoreCase))
            .Select(o => o.Profile)
            .Concat(profiles.Rules.Select(r => r.Profile))
            .Append(root)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (string name in names)
        {
            ExecutionProfile profile = profiles.Find(name);
            if (profile is null) continue;
            foreach ((_, ModelSpec spec) in profile.Slots()) yield return (profile.Name, spec);
        }
    }

    private static StatusTrigger Trigger(List<string> hits, string subject)
        => hits.Count > 0
            ? new StatusTrigger(true, subject + ": " + Join(hits))
            : new StatusTrigger(false, subject + " yok");

    private static string Join(IEnumerable<string> values)
        => string.Join(", ", values.Distinct(StringComparer.OrdinalIgnoreCase));
}
