/*
 * Declares the work-folder store: list, find and save by id, plus separate writes for a folder's
 * minted key details, last outcome and coordinator write.
 */
namespace PriroTec.Conductor.Settings;

/// <summary>Calisma klasorleri deposu.</summary>
public interface IWorkFolderStore
{
    IReadOnlyList<WorkFolder> List();

    WorkFolder? Find(int id);

    WorkFolderWrite Save(int? id, WorkFolderInput input);

    void RecordKey(int id, string keyId, DateTimeOffset keyExpiresAt, int? requestedLifetimeSeconds, DateTimeOffset keyMintedAt);

    void RecordOutcome(int id, string outcome);

    void RecordCoordinatorWritten(int id);

    bool Delete(int id);
}
