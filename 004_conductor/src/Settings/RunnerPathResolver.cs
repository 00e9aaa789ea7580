namespace PriroTec.Conductor.Settings;

/// <summary>Bir runner+shell icin calistirici yolu + nereden geldigi.</summary>
public sealed record ResolvedRunnerPath(string Runner, string Shell, string? Value, SettingSource Source)
{
    public string SourceName => new ResolvedSetting(string.Empty, Value, Source).SourceName;
}

public static class RunnerPathResolver
{
    /// <summary>db &gt; config &gt; yok; bos ya da yalniz bosluk olan degerler yok sayilir.</summary>
    public static ResolvedRunnerPath Resolve(IRunnerPathStore store, string runner, string shell, string? configFallback)
    {
        var db = Blank(store.Get(runner, shell));
        if (db is not null)
        {
            return new ResolvedRunnerPath(runner, shell, db, SettingSource.Settings);
        }

        var fallback = Blank(configFallback);
        return fallback is null
            ? new ResolvedRunnerPath(runner, shell, null, SettingSource.None)
            : new ResolvedRunnerPath(runner, shell, fallback, SettingSource.Config);
    }

    private static string? Blank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
