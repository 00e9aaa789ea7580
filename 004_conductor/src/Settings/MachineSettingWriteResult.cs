using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Settings
{
    /// <summary>Makine ayarı yazımının sonucu; <c>Migration</c> yalnızca
    /// bilgi amaçlıdır.</summary>
    public sealed record MachineSettingWriteResult(string Key, string Value,
        ResolvedSetting Effective, GatewayResponseVerdict Warning,
        MigrationStep? Migration = null);
}
