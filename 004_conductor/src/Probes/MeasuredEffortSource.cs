using PriroTec.LmStudio;

namespace PriroTec.Conductor.Probes;

/// <summary><see cref="MeasuredEffortReader"/>'ın son kararını diskteki config hash'iyle
/// birleştirip tazeliği hesaplar.</summary>
public sealed class MeasuredEffortSource : IMeasuredEffortSource
{
    private readonly MeasuredEffortReader _reader;
    private readonly Func<string, string?>? _currentHash;

    /// <param name="reader">Ölçüm kayıtlarının okuyucusu.</param>
    /// <param name="currentHash">Test/tanı için disk hash çözücü; atlanırsa
    /// <see cref="LoadConfigProbe.Locate(string, string, string)"/>.</param>
    public MeasuredEffortSource(MeasuredEffortReader reader, Func<string, string?>? currentHash = null)
    {
        _reader = reader;
        _currentHash = currentHash;
    }

    /// <summary>Son kararı oku ve tazeliğiyle birlikte dön.</summary>
    public MeasuredEffortReading Read(string modelKey)
    {
        MeasuredEffort effort = _reader.Latest(modelKey);
        string? currentHash = effort.State == "OLCULMEDI"
            ? null
            : CurrentHash(modelKey);
        return new MeasuredEffortReading(effort, MeasuredEffortReading.StalenessOf(effort, currentHash));
    }

    /// <summary>Diskte şimdi duran config'in hash'i; verilmişse çözücüden, yoksa
    /// <see cref="LoadConfigProbe"/>'dan okunur.</summary>
    private string? CurrentHash(string modelKey) =>
        _currentHash is not null
            ? _currentHash(modelKey)
            : LoadConfigProbe.Locate(modelKey, null, null).ContentHash;
}
