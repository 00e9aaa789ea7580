/*
 * Lists local model candidates, and sets one key's flag and label, returning the resulting entry.
 */
namespace PriroTec.Conductor.Dispatch.Local;

public interface ILocalModelCandidateStore
{
    IReadOnlyList<LocalModelCandidate> ListAll();

    LocalModelCandidate Set(string modelKey, bool candidate, string label);
}
