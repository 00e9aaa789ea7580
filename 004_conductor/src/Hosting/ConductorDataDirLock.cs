using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Hosting;

/// <summary>Bir veri kokunu tek surece baglayan kilit; surec acik kaldikca dosya baskasina acilmaz.</summary>
public sealed class ConductorDataDirLock : IDisposable
{
    public const string FileName = "conductor.lock";

    private readonly FileStream stream;

    private ConductorDataDirLock(FileStream stream) => this.stream = stream;

    public static ConductorDataDirLock Acquire(string dataRoot)
    {
        var path = Path.Combine(dataRoot, FileName);
        try
        {
            return new ConductorDataDirLock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException ex)
        {
            throw ConductorException.Conflict("data.dir.locked",
                $"Veri dizini baska bir Conductor sureci tarafindan kullaniliyor: {Path.GetFullPath(dataRoot)}. " +
                "Calisan sureci kapatin ya da --Conductor:DataDir ile baska bir dizin verin.", ex);
        }
    }

    public void Dispose() => stream.Dispose();
}
