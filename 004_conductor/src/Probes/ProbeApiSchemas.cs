/*
 * Immutable records that shape probe API data: campaign steps, paged campaign lists, publish
 * requests and per-axis publish results.
 */
namespace PriroTec.Conductor.Probes;

/// <summary>
/// OperatorDecision and ContextLength are optional and default to null when omitted.
/// </summary>
public sealed record CampaignStepView(
    string Role,
    string RunId,
    string RunStatus,
    string ResultClass,
    string DiskConfigHash,
    string? OperatorDecision = null,
    long? ContextLength = null);

public sealed record CampaignListView(
    IReadOnlyList<CampaignView> Campaigns,
    int Total,
    int Offset,
    int Limit);

public sealed record PublishBody(string EvidenceRef);

public sealed record AxisPublishResult(string Axis, DeriveReportView Report);

public sealed record PublishResultView(
    CampaignView Campaign,
    IReadOnlyList<AxisPublishResult> Axes);
