using System;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Messages;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// The Co-Authored-By line the profiled executor's extension appends to agent
/// commits (`commit.attribution`). The line's model name is a literal the actor
/// does not know — `{model}` is the placeholder filled with the resolved model
/// before committing.
/// </summary>
public sealed record CommitAttributionTemplate(string Template, string Source)
{
    public object View() => new { Template, Source, Placeholder = CommitAttributionSettings.ModelPlaceholder, Default = CommitAttributionSettings.Default };
}

/// <summary>
/// Reads the `commit.attribution` machine setting: normalized template + provenance.
/// Unset means the default `Co-Authored-By: {model} <noreply@anthropic.com>`.
/// </summary>
public static class CommitAttributionSettings
{
    public const string ModelPlaceholder = "{model}";
    public const string Default = "Co-Authored-By: {model} <noreply@anthropic.com>";
    public const string SourceSettings = "settings";
    public const string SourceDefault = "default";

    public static CommitAttributionTemplate Read(IMachineSettingsStore machine)
    {
        var raw = machine.Get("commit.attribution");
        return raw is null
            ? new CommitAttributionTemplate(Default, SourceDefault)
            : new CommitAttributionTemplate(Normalize(raw), SourceSettings);
    }

    public static string Normalize(string value)
        => (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();

    /// <summary>
    /// The template with `{model}` rewritten to the base model, or null when the
    /// model is unresolvable. A template without the placeholder is complete as
    /// written, so this reports it verbatim.
    /// </summary>
    public static string? Fill(string template, string model)
    {
        if (template.Length == 0 || !template.Contains(ModelPlaceholder, StringComparison.Ordinal))
        {
            return template;
        }
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }
        var baseModel = TurnProfileEvidence.BaseModelId(model);
        return baseModel.Length == 0 ? null : template.Replace(ModelPlaceholder, baseModel, StringComparison.Ordinal);
    }
}

/// <summary>
/// A machine setting's resolved cell: the value (null when unset in both
/// layers) and which layer supplied it. The read-view key names the
/// orchestrator's own layers — `settings` (wins) and `env`.
/// </summary>
public sealed record ResolvedSetting(string Key, string? Value, SettingSource Source)
{
    public string SourceName => Source switch
    {
        SettingSource.Settings => "settings",
        SettingSource.Config => "env",
        _ => "none",
    };
}

/// <summary>
/// The machine-settings source for Conductor's own settings: the Settings DB
/// layer first, the legacy default-layer env binding as fallback for the keys
/// that had one. Runtime readers resolve on demand rather than through the
/// build-time binding, so a `conductor settings set` reaches the next run of a
/// per-invocation process.
/// </summary>
public sealed class ConductorSettings
{
    private readonly IMachineSettingsStore machine;
    private readonly IOptions<ConductorOptions> options;

    public ConductorSettings(IMachineSettingsStore machine, IOptions<ConductorOptions> options)
    {
        this.machine = machine;
        this.options = options;
    }

    public ResolvedSetting Resolve(string key) => Resolve(machine, options.Value, key);

    public static ResolvedSetting Resolve(IMachineSettingsStore machine, ConductorOptions options, string key)
    {
        var settings = Blank(machine.Get(key));
        if (settings is not null)
        {
            return new ResolvedSetting(key, settings, SettingSource.Settings);
        }
        var config = Blank(ConfigValue(options, key));
        return config is null
            ? new ResolvedSetting(key, null, SettingSource.None)
            : new ResolvedSetting(key, config, SettingSource.Config);
    }

    /// <summary>
    /// The effective values of the gateway endpoint, the checkout root and
    /// build pre-acceptance.
    /// </summary>
    public string? ApiBase() => Resolve("gateway.api.base").Value;
    public string? WorktreeRoot() => Resolve("worktree.root").Value;
    public bool AcceptTree() => IsTrue(Resolve("build.accept.tree").Value);

    /// <summary>The env fallback's currently-bound value for `key`, read from the
    /// materialized options.</summary>
    public static string? ConfigValue(ConductorOptions options, string key)
        => MachineSettingKeys.EnvFallbackOf(key)?.Read(options);

    /// <summary>
    /// The gateway API base: the settings readout when there is one (layering the
    /// machine store over the bound default), the materialized option otherwise.
    /// </summary>
    public static string? ApiBaseOf(ConductorSettings? settings, ConductorOptions options)
        => settings is not null ? settings.ApiBase() : Blank(options.Gateway.ApiBase);

    public static string? WorktreeRootOf(ConductorSettings? settings, ConductorOptions options)
        => settings is not null ? settings.WorktreeRoot() : Blank(options.Worktree.Root);

    public static bool AcceptTreeOf(ConductorSettings? settings, ConductorOptions options)
        => settings is not null ? settings.AcceptTree() : options.BuildService.AcceptTree;

    private static bool IsTrue(string? value)
        => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    private static string? Blank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
