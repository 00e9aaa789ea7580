/*
 * Decides whether the sandbox is on and guards writes on that answer. Read prefers an explicit
 * sandbox.enabled machine setting; when none is written, it derives sandbox activity from launch
 * defaults, lane seats, profiles and the switch. RequireEnabled and both RequireFor overloads
 * throw the Disabled conflict when it is off. View reports the same answer but turns expected
 * failures into a redacted code instead of throwing.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Status;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Sandbox;

public sealed class SandboxSettings
{
    public const string DisabledCode = "sandbox.disabled";
    private IMachineSettingsStore machine;
    private IOptions<ConductorOptions> options;
    private ILaneSeatStore lanes;
    private IExecutionProfileStore profiles;
    private IRunnerPathStore runnerPaths;

    public SandboxSettings(IMachineSettingsStore machine, IOptions<ConductorOptions> options, ILaneSeatStore lanes,
        IExecutionProfileStore profiles, IRunnerPathStore runnerPaths)
    {
        this.machine = machine;
        this.options = options;
        this.lanes = lanes;
        this.profiles = profiles;
        this.runnerPaths = runnerPaths;
    }

    public SandboxState Read()
    {
        var switchState = SandboxSwitch.Of(machine, options.Value);
        // A written value wins outright with source "settings", so an explicit false is never
        // overridden. A blank or missing setting leaves Written null and falls through to
        // derivation.
        if (switchState.Written is { } settingState)
        {
            return new SandboxState(settingState, "settings");
        }

        var defaults = LaunchDefaults.Of(options.Value, machine, runnerPaths);
        // Derivation can throw; Read and RequireEnabled let that propagate, and only View catches
        // expected failures.
        var condition = StatusConditions.Derive(lanes.Load(), defaults, profiles.Snapshot(),
            new StatusTrigger(false, "olculmedi"), switchState, null);
        return new SandboxState(condition.Sandbox.Active, "derived");
    }

    public void RequireEnabled()
    {
        if (!Read().Enabled)
        {
            throw Disabled().ToException();
        }
    }

    /// Routed enable for sandbox-affecting writes; other writes remain independent of the switch.
    public void RequireFor(IEnumerable<string> surfaces)
    {
        // The match ignores case, and a list without "sandbox" skips the check even when the
        // sandbox is off.
        if (surfaces.Contains("sandbox", StringComparer.OrdinalIgnoreCase))
        {
            RequireEnabled();
        }
    }

    public void RequireFor(string surfaceWire)
        => RequireFor((surfaceWire ?? "").Split(',', StringSplitOptions.TrimEntries));

    public SandboxStateView View()
    {
        try
        {
            var state = Read();
            return new SandboxStateView(state.Enabled, state.Source);
        }
        catch (Exception ex) when (ExpectedFailures.IsExpected(ex))
        {
            // Enabled and Source are null in this view, which tells callers apart from a real
            // false.
            var coded = CodedError.From(ex).Redacted();
            return new SandboxStateView(null, null, coded.Code, coded.Params);
        }
    }

    /// <summary>
    /// Disabled and DisabledTrigger build their code, message and key param from the same members,
    /// so a thrown error and a status trigger report sandbox.disabled alike.
    /// </summary>
    internal static ConductorError Disabled()
        => ConductorError.Conflict(DisabledCode, DisabledText) with { Extensions = DisabledCoded.Params };

    internal static StatusTrigger DisabledTrigger()
        => new(false, DisabledText) { Coded = DisabledCoded };

    private static CodedError DisabledCoded => CodedError.Of(DisabledCode, ("key", "sandbox.enabled"));
    private static string DisabledText => ConductorMessages.Text(DisabledCode, ("key", "sandbox.enabled"));
}
