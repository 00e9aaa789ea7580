using System.Text.Json.Serialization;
using PriroTec.Conductor.Dispatch.Paths;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// One build step a dispatch runs, exactly as the manifest declared it: its
/// <paramref name="Kind"/>, working <paramref name="Path"/>, an optional
/// <c>package.json</c> <paramref name="Script"/>, an optional
/// <paramref name="Reporter"/>, optional <paramref name="InstrumentExitCodes"/>,
/// the <paramref name="Host"/> it runs on (Windows by default) and the repo
/// paths it <paramref name="Reads"/>.
/// </summary>
public sealed record BuildStepSpec(
    BuildStepKind Kind,
    string Path,
    string? Script = null,
    string? Reporter = null,
    IReadOnlyList<int>? InstrumentExitCodes = null,
    BuildStepHost Host = BuildStepHost.Windows,
    IReadOnlyList<string>? Reads = null)
{
    /// <summary>The build label: <c>dotnet-build</c>, <c>dotnet-test</c>,
    /// <c>ef-pending-model-changes</c>, or <c>npm-script:{Script}</c>.</summary>
    [JsonIgnore]
    public string Label => Kind switch
    {
        BuildStepKind.DotnetBuild => "dotnet-build",
        BuildStepKind.DotnetTest => "dotnet-test",
        BuildStepKind.EfPendingModelChanges => "ef-pending-model-changes",
        _ => "npm-script:" + Script,
    };

    /// <summary>
    /// The label this step's run evidence is recorded under. Equal to
    /// <see cref="Label"/> for a Windows step; a <see cref="BuildStepHost.Wsl"/>
    /// step gets the <c>@wsl</c> suffix so it is never indistinguishable from
    /// its Windows-hosted counterpart.
    /// </summary>
    [JsonIgnore]
    public string RunLabel => Host == BuildStepHost.Wsl ? Label + "@wsl" : Label;

    /// <summary>True when this step declares it reads <paramref name="path"/>:
    /// some <see cref="Reads"/> entry covers it (see <see cref="RepoPaths.Covers"/>).
    /// <see langword="false"/> when no <see cref="Reads"/> was declared.</summary>
    public bool ReadsPath(string path) =>
        Reads is { } reads && reads.Any(prefix => RepoPaths.Covers(prefix, path));

    /// <summary>Value equality with <see cref="InstrumentExitCodes"/> and
    /// <see cref="Reads"/> compared by their items — the record's default
    /// equality compares an <see cref="IReadOnlyList{T}"/> by reference.</summary>
    public bool Equals(BuildStepSpec? other) =>
        other is not null
        && Kind == other.Kind
        && Path == other.Path
        && Script == other.Script
        && Reporter == other.Reporter
        && Host == other.Host
        && SameItems(InstrumentExitCodes, other.InstrumentExitCodes)
        && SameItems(Reads, other.Reads);

    public override int GetHashCode() => HashCode.Combine(Kind, Path, Script, Reporter, Host);

    private static bool SameItems<T>(
        IReadOnlyList<T>? a,
        IReadOnlyList<T>? b) =>
        a is not null && b is not null ? a.SequenceEqual(b) : a is null && b is null;
}
