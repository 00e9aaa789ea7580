using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;

namespace PriroTec.Conductor.Tests.Hosting;

public sealed class ConductorDataRootTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("conductor-root-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void DataDirLock_RefusesSecondHolderUntilReleased()
    {
        var first = ConductorDataDirLock.Acquire(root);
        var refused = Assert.Throws<ConductorException>(() => ConductorDataDirLock.Acquire(root));
        Assert.Equal("data.dir.locked", refused.Code);
        first.Dispose();
        ConductorDataDirLock.Acquire(root).Dispose();
    }
}
