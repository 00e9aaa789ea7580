namespace PriroTec.Conductor.Settings;

/// <summary>
/// Claude Code'un yapılandırma dizini (<c>~/.claude</c>).
///
/// Dizini Claude Code'un koşu zamanı kuralı belirler: <c>CLAUDE_CONFIG_DIR</c> verili ve dolu ise
/// o, değilse çalışanın profil dizininin <c>.claude</c> klasörü. Alt yollar bu dizinden kurulur.
/// </summary>
public sealed class ClaudeConfigDirectory
{
    private readonly Func<string, string?> environment;
    private readonly string userProfile;

    public const string Variable = "CLAUDE_CONFIG_DIR";
    public const string DefaultName = ".claude";

    /// <summary>Ortam okuyucusu ve profil dizini ile kurar.</summary>
    public ClaudeConfigDirectory(Func<string, string?> environment, string userProfile)
    {
        this.environment = environment;
        this.userProfile = userProfile;
    }

    public static ClaudeConfigDirectory ForCurrentUser() =>
        new(Environment.GetEnvironmentVariable, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    /// <summary>Koşu zamanının okuduğu yol. Env her seferinde okunur, önbelleği yok.</summary>
    public string Path
    {
        get
        {
            var viaEnvironment = environment(Variable);
            return System.IO.Path.GetFullPath(
                string.IsNullOrWhiteSpace(viaEnvironment)
                    ? System.IO.Path.Combine(userProfile, DefaultName)
                    : viaEnvironment.Trim());
        }
    }

    /// <summary><c>.claude/</c> ile başlayan göreli yolu config dizini ve onun altında kalan yola böler.</summary>
    public (string Base, string Subdirectory) Split(string homeRelative)
    {
        var relative = homeRelative.Replace('\\', '/').TrimStart('/');
        const string prefix = DefaultName + "/";
        if (!relative.StartsWith(prefix, StringComparison.Ordinal) )
        {
            throw new ArgumentException(
                $"'{homeRelative}' is not under '{DefaultName}/'; it cannot be mapped to the Claude config directory.", nameof(homeRelative)
            );
        }
        return (Path, relative[prefix.Length ..]);
    }

    /// <summary>Göreli yolun config dizini altındaki mutlak karşılığı.</summary>
    public string Local(string homeRelative)
    {
        var (@base, subdirectory) = Split(homeRelative);
        return System.IO.Path.Combine(@base, subdirectory.Replace('/', System.IO.Path.DirectorySeparatorChar));
    }
}
