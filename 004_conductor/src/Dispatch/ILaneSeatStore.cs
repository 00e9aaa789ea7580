/*
 * Lane seat storage: load the whole configuration, upsert one or many seats, insert one, or delete
 * by project and lane.
 */
namespace PriroTec.Conductor.Dispatch;

/// <summary>Serit koltuk defteri (SqliteLaneSeatStore).</summary>
public interface ILaneSeatStore
{
    LanesConfig Load();

    void Upsert(LaneSeat seat);

    void UpsertAll(IReadOnlyList<LaneSeat> seats);

    bool Delete(string project, string lane);

    bool Insert(LaneSeat seat);
}
