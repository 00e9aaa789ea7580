namespace PriroTec.Conductor.Probes;

public sealed record CeilingBlockedAttempt(string RunId, DateTimeOffset? At, string? Reason)
{
    /// <summary>Etiket kullanıcı gövdesi; kalıcı <see cref="ThroughputCeilingReasons"/> anahtarı.</summary>
    public string? ReasonCode { get; init; }

    public IReadOnlyDictionary<string, object?>? ReasonParams { get; init; }
}
