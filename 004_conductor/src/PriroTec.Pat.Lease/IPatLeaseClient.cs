namespace PriroTec.Pat.Lease;

/// <summary>Parent PAT ile Gateway'den kisa omurlu alt PAT kiralar ve iptal eder.</summary>
public interface IPatLeaseClient
{
    Task<PatLease> LeaseAsync(string parentPat, string name, int ttlSeconds, CancellationToken cancellationToken = default);

    /// <summary>true: anahtar simdi iptal edildi; false: zaten iptal edilmisti.</summary>
    Task<bool> RevokeAsync(string parentPat, string keyId, CancellationToken cancellationToken = default);
}
