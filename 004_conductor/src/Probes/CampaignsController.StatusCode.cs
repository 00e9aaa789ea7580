/*
 * Rejection reasons of the campaigns controller; ApiJson turns each name into a dotted code and
 * chooses 404, 409 or 400.
 */
namespace PriroTec.Conductor.Probes;

public sealed partial class CampaignsController
{
    /// <summary>Kontrolorun red nedenleri; <see cref="PriroTec.ProbeSuite.Verdicts.ApiJson"/> HTTP durumuna cevirir.</summary>
    public enum StatusCode
    {
        RepoRootMissing,
        RepoRootInvalid,
        SamplingMissing,
        CampaignNoCases,
        CampaignUnknownArm,
        RunExists,
        RunNotFound,
        DecisionStale,
    }
}
