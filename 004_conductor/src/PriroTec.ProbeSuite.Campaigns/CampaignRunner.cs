/*
 * Drives a campaign through the service and runner held in the orchestration: it checks a config,
 * advances a campaign until it stops, and applies an operator's continue or stop decision. Each
 * service rejection is rethrown as a SuiteException carrying the service's code and message.
 * ApplyDecision compares the stored record's UpdatedAt with the caller's copy before deciding, so
 * a decision based on a record that has since changed throws instead of being applied.
 */
using PriroTec.Conductor.Probes;
using PriroTec.ProbeSuite.State;
using PriroTec.ProbeSuite.Suite;

namespace PriroTec.ProbeSuite.Campaigns;

/// <summary>Kampanya dongusu: dogrulama, ilerletme ve operator karari; adimlari ProbeCampaignRunner kosar.</summary>
public sealed class CampaignRunner(CampaignOrchestration orchestration)
{
    public void Validate(CampaignConfig config)
    {
        // A blank or whitespace-only model fails before any arm is checked.
        if (string.IsNullOrWhiteSpace(config.Model)) throw Suite(ProbeErrors.ModelRequired());
        // Given arms are lower-cased for this check. With none given, the default arm set is
        // checked, while Body still carries the arms as given.
        var arms = config.Arms.Count > 0 ? config.Arms.Select(a => a.ToLowerInvariant()).ToList() : CampaignArms.Default.ToList();
        if (ProbeCampaignService.RejectArms(arms, config.Body,
                new CampaignSetup { CanaryCases = config.CanaryCases, Budgets = config.Budgets }) is { } rejection)
            throw Suite(rejection);
    }

    /// <summary>Kampanyayi durana (kapi, yayim ya da son) dek ilerletir; son kaydi doner.</summary>
    public ProbeCampaignRecord RunCampaignLoop(string id, ProbeCampaignRecord campaign, CancellationToken ct,
        Action<ProbeCampaignRecord, ActiveRunSlice> persist)
    {
        // Blocks until Advance finishes; ct governs only the wait.
        orchestration.Runner.Advance(id).Wait(ct);
        // Reloads the record so the caller sees the state Advance left; the passed record is
        // returned only when the load yields null.
        return orchestration.Campaigns.LoadCampaign(id) ?? campaign;
    }

    public ProbeCampaignRecord ResumeCampaignLoop(string id, ProbeCampaignRecord campaign, ProbeCampaignRecord updated,
        CancellationToken ct, Action<ProbeCampaignRecord, ActiveRunSlice> persist) =>
        RunCampaignLoop(id, updated, ct, persist);

    /// <summary>Kapidaki karari uygular; kayit okunandan beri degistiyse <see cref="CasMismatchException"/>.
    /// Devam kararinda <paramref name="onResume"/> cagrilir ve guncel kayit doner; durdurmada null.</summary>
    public ProbeCampaignRecord? ApplyDecision(string id, ProbeCampaignRecord campaign, bool? @continue, string? reason,
        Action<ProbeCampaignRecord, ActiveRunSlice> onResume)
    {
        // A deleted record loads as null, which never equals the caller's timestamp, so that case
        // also throws.
        if (orchestration.Campaigns.LoadCampaign(id)?.UpdatedAt != campaign.UpdatedAt) throw new CasMismatchException(id);
        var outcome = orchestration.Campaigns.Decide(id, new DecideBody(@continue, reason));
        if (outcome.Rejection is { } rejection) throw Suite(rejection);
        // False and null both mean stop: Decide has already run, and onResume is not called.
        if (@continue is not true) return null;
        onResume(outcome.Value!, ActiveRunSlice.None);
        return outcome.Value;
    }

    private static SuiteException Suite(ProbeRejection rejection) => new(rejection.Code, rejection.Error.Message);
}
