using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
/// Where a local model's loaded window numbers are taken from.
/// </summary>
public static class LocalWindowSources
{
    public const string Loaded = "loaded";

    public const string Registered = "registered";

    public const string DispatchLoaded = "dispatch-loaded";

    public static readonly IReadOnlyList<string> All = [Loaded, Registered, DispatchLoaded];
}
