using PriroTec.Conductor.Hosting;
using PriroTec.ProbeSuite.State;

namespace PriroTec.Conductor.Probes;

/// <summary>Kontrolorun barindirma baglami: LM Studio adresi ve kapanista bosaltilan arka plan kuyrugu.</summary>
public sealed class HostingContext(string lmStudioBaseUrl, BackgroundRuns runs, IProbeCampaignStore campaigns)
{
    public string LmStudioBaseUrl { get; } = lmStudioBaseUrl;

    public BackgroundQueue Background { get; } = new(runs, campaigns);

    /// <summary>Isi arka planda kosar; <c>persist</c> son durumu, durum o arada degismediyse yazar.</summary>
    public sealed class BackgroundQueue(BackgroundRuns runs, IProbeCampaignStore campaigns)
    {
        public Task Queue(string id, string kind,
            Func<Action<ProbeCampaignRecord, ActiveRunSlice>, CancellationToken, Task> work) =>
            runs.Run(ct => work((state, _) => campaigns.TryTransition(state, state.Status), ct));
    }
}
