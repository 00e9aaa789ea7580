/*
 * Store of envelope profiles keyed by model key and arm: get, list, upsert, and delete.
 */
namespace PriroTec.Conductor.Probes;

public interface IEnvelopeProfileStore
{
    EnvelopeProfile? Get(string modelKey, string arm);

    IReadOnlyList<EnvelopeProfile> List(string? modelKey = null);

    void Upsert(EnvelopeProfile profile);

    bool Delete(string modelKey, string arm);
}
