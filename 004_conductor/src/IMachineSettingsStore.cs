using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor;

/// <summary>Makine ayarlari (MachineSettings tablosu): yalniz override degerleri tutar.</summary>
public interface IMachineSettingsStore
{
    string? Get(string key);
    IReadOnlyList<MachineSetting> List();
    void Set(string key, string value);
    bool Delete(string key);
}
