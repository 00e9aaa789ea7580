namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Alan anahtari "{app}" ya da "{app}/{module}".</summary>
public static class WorktreeAreaKey
{
    public static string Of(string app, string? module) =>
        string.IsNullOrWhiteSpace(module) ? app : app + "/" + module;

    public static string AppOf(string key) => key.Split('/', 2)[0];

    public static string? ModuleOf(string key) => key.Split('/', 2) is [_, var module] ? module : null;
}
