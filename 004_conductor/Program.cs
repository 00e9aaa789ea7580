using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;

// Servisin konsol girisi: konagi hazirlar, kurar, tek kullanimlik dashboard linkini yazar ve kapanana dek calisir.
// Baslatma hatasi (kurulum/veri dizini, ikinci surec, dolu port) kodlu sebebiyle yazilir, cikis kodu 1.
ConductorHost host;
try
{
    host = ConductorHost.Prepare(args);
}
catch (Exception ex)
{
    return StartFailed(ex, null);
}
WebApplication app;
try
{
    app = host.Build();
}
catch (Exception ex)
{
    host.RecordStartFailure(ex);
    return StartFailed(ex, host.DataRoot);
}
ConsoleSessionLink.WriteOnStart(app, Console.Out);
try
{
    await host.RunAsync(app);
}
catch (Exception ex)
{
    return StartFailed(ex, host.DataRoot);
}
return 0;

static int StartFailed(Exception failure, string? dataRoot)
{
    Console.Error.WriteLine("Conductor servisi baslatilamadi: " + ConductorException.Describe(failure));
    if (dataRoot is not null)
        Console.Error.WriteLine("Ayrinti: " + Path.Combine(dataRoot, ConductorFileLog.DirectoryName));
    return 1;
}
