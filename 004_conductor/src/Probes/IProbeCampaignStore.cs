using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>Persistence for probe campaigns and their embedded step ledger.</summary>
public interface IProbeCampaignStore
{
    void Upsert(ProbeCampaignRecord campaign);

    /// <summary>Transitions the campaign only when its persisted status still equals <paramref name="expected"/>.</summary>
    bool TryTransition(ProbeCampaignRecord campaign, CampaignStatus expected);

    ProbeCampaignRecord? Get(string id);

    IReadOnlyList<ProbeCampaignRecord> ListRecent(int limit = 20, int offset = 0);

    /// <summary>Campaigns of one model, newest first.</summary>
    IReadOnlyList<ProbeCampaignRecord> ListByModel(string modelKey, int limit = 20, int offset = 0);

    /// <summary>Total campaigns of one model, or of all when null.</summary>
    int Count(string? modelKey = null);

    /// <summary>Non-terminal campaigns, oldest first.</summary>
    IReadOnlyList<ProbeCampaignRecord> ListNonTerminal();

    /// <summary>One page of the campaigns whose arm ladder includes <paramref name="arm"/>.</summary>
    IReadOnlyList<ProbeCampaignRecord> ListByArm(string modelKey, string arm, int limit = 20, int offset = 0)
        => AllArmCampaigns(modelKey, arm).Skip(offset).Take(limit).ToList();

    /// <summary>Total campaigns whose arm ladder includes <paramref name="arm"/>.</summary>
    int CountByArm(string modelKey, string arm) => AllArmCampaigns(modelKey, arm).Count();

    private IEnumerable<ProbeCampaignRecord> AllArmCampaigns(string modelKey, string arm)
    {
        var campaigns = string.IsNullOrWhiteSpace(modelKey)
            ? ListRecent(int.MaxValue)
            : ListByModel(modelKey, int.MaxValue);
        return campaigns.Where(c => ProbeCampaignPlanner.ArmsOf(c).Contains(arm, StringComparer.OrdinalIgnoreCase));
    }
}
