/*
 * Immutable record holding one credential flow's status, timing, plan, item results and error
 * details, compared by value.
 */
namespace PriroTec.Conductor.Settings.Provisioning;

public sealed record CredentialFlowView(
    string Id,
    string Status,
    string UserCode,
    string VerificationUri,
    string VerificationUriComplete,
    DateTimeOffset StartedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? FinishedAt,
    CredentialPlan? Plan,
    IReadOnlyList<CredentialItemResult> Results,
    string? MachineId,
    string? ErrorCode,
    string? Error,
    string? LastPollError)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null despite its non-nullable type unless an object
    /// initializer or with-expression sets it.
    /// </summary>
    public IReadOnlyList<WorkFolderStep> WorkFolderSteps { get; init; }

    public IReadOnlyDictionary<string, object?>? ErrorParams { get; init; }

    /// <summary>
    /// Like ErrorParams, these init-only members are outside the positional constructor and default
    /// to null.
    /// </summary>
    public string? LastPollErrorCode { get; init; }
    public IReadOnlyDictionary<string, object?>? LastPollErrorParams { get; init; }
}
