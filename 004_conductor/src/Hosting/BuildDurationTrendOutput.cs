using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Hosting;

/// <summary>Suite suresi egilimi raporunun veri kokundeki dosyasi; yeniden yazim tek hamlede yapilir.</summary>
public sealed record BuildDurationTrendOutput(string Path)
{
    public void Write(string report) => AtomicFile.WriteAllText(Path, report);
}
