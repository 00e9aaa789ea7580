namespace PriroTec.Pat.Lease;

/// <summary>Kiralanan alt PAT: belirteci, anahtar kimligi ve bitisi.</summary>
public sealed record PatLease(string Token, string KeyId, DateTimeOffset? ExpiresAt);
