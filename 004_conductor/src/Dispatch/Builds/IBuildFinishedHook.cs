using System.Data;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Biten is kaydi ayni baglanti ve transaction'da bildirilir.</summary>
public interface IBuildFinishedHook
{
    void OnFinished(IDbConnection connection, BuildJobRecord record, DateTimeOffset at, IDbTransaction? transaction);
}
