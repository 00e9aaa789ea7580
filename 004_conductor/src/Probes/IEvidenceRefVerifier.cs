/*
 * Checks an evidence key asynchronously; the enum gives the three reference states.
 */
using PriroTec.ProbeSuite.Evidence;

namespace PriroTec.Conductor.Probes;

public enum EvidenceRefState
{
    Var,
    Yok,
    Dogrulanamadi
}

public interface IEvidenceRefVerifier
{
    Task<EvidenceRefCheck> CheckAsync(string key, CancellationToken ct = default);
}
