/*
 * Ten members numbered 0 to 9 by declaration order, so inserting one renumbers every later member.
 */
namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>Olcum yollari (adlari <see cref="MeasurementPathNaming"/>'de).</summary>
public enum MeasurementPath
{
    KabiliyetDispatch,
    KabiliyetKod,
    TavanReviewRest,
    TavanReviewYerel,
    KabiliyetReviewCli,
    YolRest,
    YolYerel,
    TavanKod,
    NitelikTopoloji,
    GirdiDisiplin,
}
