using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

// Parca govdelerinin kullandigi adlar: hepsi kurucunun aldigi surec kosucusu ve ayarlardir.
public sealed partial class WorktreeProvisioner
{
    public static readonly TimeSpan BaseFetchTimeout = TimeSpan.FromSeconds(30);

    private static readonly string[] IdentityKeys = ["user.name", "user.email"];

    private IProcessRunner git => _processRunner;
    private IProcessRunner runner => _processRunner;
    private IProcessRunner _git => _processRunner;
    private IOptions<ConductorOptions> layout => _options;

    // ResolveRecordedAsync'in taradigi hold dallari (ad, uc); hizalama yolu doldurmaz (PickLaneBaseAsync kendisi okur).
    private IReadOnlyList<(string Ref, string Tip)> LaneBranches = [];
}
