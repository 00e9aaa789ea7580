using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// One named value the owner has not supplied yet.
/// <para>
/// <paramref name="Where"/> and <paramref name="WriteAt"/> are both derived from the slot's home record, so
/// the error the host throws cannot disagree with the check that raises it.
/// </para>
/// </summary>
public sealed record SetupGap(string Key, string EnvName, string? SecretKey, string? SettingKey = null)
{
    /// <summary>How the owner supplies it: a <c>PUT</c> to the home API.</summary>
    public string WriteAt => SecretKey is null ? $"PUT /machine-settings/{SettingKey}" : $"PUT /secrets/{SecretKey}";

    /// <summary>Whose file it lands in now that secrets and settings are split.</summary>
    public string Where => SecretKey is null
        ? MachineSettingKeys.Home
        : SecretKeys.Require(SecretKey).Home;
}

/// <summary>
/// The host's setup gate: which of the three values conductor cannot start without are still <b>unset</b>.
/// Deliberately not a health check: validity is the component's own business.
/// </summary>
public sealed class ConductorSetup
{
    /// <summary>
    /// Error code for a start-up failure caused by missing setup — see <see cref="Require"/>.
    /// </summary>
    public const string Code = "conductor.setup.incomplete";

    /// <summary>
    /// Error code for a host whose machine settings cannot be read.
    /// </summary>
    public const string SettingsUnreadable = "machine.settings.unreadable";

    private readonly ConductorSettings _settings;
    private readonly ConductorSecrets _secrets;

    /// <summary>
    /// Creates a gate over the host configuration and the setup secrets store.
    /// </summary>
    public ConductorSetup(ConductorSettings settings, ConductorSecrets secrets)
    {
        _settings = settings; _secrets = secrets;
    }

    /// <summary>
    /// The values still unset: the gateway API base, the gateway secret and the worktree root.
    /// </summary>
    public IReadOnlyList<SetupGap> Gaps()
    {
        var gaps = new List<SetupGap>();
        if (_settings.ApiBase() is null)
        {
            gaps.Add(Setting("gateway.api.base"));
        }

        if (string.IsNullOrWhiteSpace(_secrets.Get(SecretKeys.GatewayPat)))
        {
            gaps.Add(new SetupGap(
                SecretKeys.GatewayPat.ConfigKey, SecretKeys.GatewayPat.EnvName, SecretKeys.GatewayPat.Key));
        }

        if (_settings.WorktreeRoot() is null)
        {
            gaps.Add(Setting("worktree.root"));
        }

        return gaps;
    }

    /// <summary>
    /// Throws when any gap remains. The single place the gate's rule is enforced for the HTTP surface and
    /// the MCP surface alike.
    /// </summary>
    public void Require(string surface)
    {
        IReadOnlyList<SetupGap> gaps = Gaps();
        if (gaps.Count == 0)
        {
            return;
        }

        throw new ConductorException(
            Code,
            ConductorErrorKind.InvalidArgument,
            ConductorMessages.Text(
                "host.setup.incomplete",
                ("surface", surface),
                ("missing", string.Join(", ", gaps.Select(Describe)))))
        {
            Extensions = ErrorParams.Of(
                ("missing", gaps.Select(g => g.Key).ToArray()),
                ("surface", surface))
        };
    }

    /// <summary>The per-value report. One place decides what an owner sees for each setting.</summary>
    /// <returns>An object serialised as the health report's <c>setup</c> field.</returns>
    public object View()
    {
        IReadOnlyList<SetupGap> gaps = Gaps();
        return new { complete = gaps.Count == 0, gaps = gaps.Select(gap => new { gap.Key, gap.EnvName, gap.SecretKey, gap.SettingKey, gap.WriteAt, gap.Where }) };
    }

    /// <summary>
    /// <see cref="View"/> under the composition rule every other host snapshot uses: a subsystem whose store
    /// cannot be read is <i>absent</i>, and the rest of the answer stands.
    /// </summary>
    /// <returns>The host health report's <c>conductor</c> section, anonymously typed.</returns>
    public object HealthView()
    {
        try
        {
            return new
            {
                status = "ok",
                component = "conductor",
                healthy = _settings.ApiBase() is not null && !string.IsNullOrWhiteSpace(_secrets.Get(SecretKeys.GatewayPat)),
                setup = View()
            };
        }
        catch (ConductorException coded) when (coded.Code == "secret.store.unreadable")
        {
            return new
            {
                status = "ok",
                component = "conductor",
                healthy = false,
                setup = (object?)null,
                unknownCode = coded.Code,
                unknownParams = Errors.CodedError.From(coded).Params
            };
        }
        catch (System.Data.Common.DbException)
        {
            return new
            {
                status = "ok",
                component = "conductor",
                healthy = false,
                setup = (object?)null,
                unknownCode = SettingsUnreadable
            };
        }
    }

    /// <summary>
    /// A gap for a value owned by <see cref="MachineSettings"/>: its config key and the environment variable
    /// this machine calls it.
    /// </summary>
    private static SetupGap Setting(string settingKey)
    {
        string name = MachineSettingKeys.ConfigKeyOf(settingKey);
        return new SetupGap(name, ConductorConfigProblem.EnvNameOf(name), SecretKey: null, SettingKey: settingKey);
    }

    /// <summary>
    /// What an owner reads, per gap: the name, then where and how to fix it.
    /// </summary>
    private static string Describe(SetupGap gap)
    {
        return gap.SecretKey is null
            ? $"{gap.Key} ({gap.Where} > '{gap.SettingKey}', {gap.WriteAt})"
            : $"{gap.Key} ({gap.Where} > '{gap.SecretKey}', {gap.WriteAt})";
    }

    /// <summary>
    /// Tools that refuse <i>before their handler runs</i> while setup is incomplete. Inspecting tools stay
    /// callable on purpose, so an owner can ask what is missing.
    /// </summary>
    public static readonly IReadOnlySet<string> GatedTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "dispatch_turn",
        "dispatch_issue_turn",
        "accept_turn",
        "rerun_accept_gate",
        "close_turn",
        "revive_turn",
        "take_over_turns"
    };
}
