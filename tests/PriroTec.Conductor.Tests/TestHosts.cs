using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PriroTec.Conductor.Hosting;

namespace PriroTec.Conductor.Tests;

// Testlerin 127.0.0.1'de bos portta kaldirdigi sunucular
internal static class TestHosts
{
    // Servis kendi baslangiciyla, root/data veri kokunde kalkar; govde bitince durdurulur
    public static async Task RunConductorAsync(string root, Func<WebApplication, Task> body, params string[] args)
    {
        var app = ConductorHost.Prepare(
            [ConductorHost.DataRootArgument(Path.Combine(root, "data")), "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:0", .. args],
            root, ConductorInstallLayout.Development).Build();
        await app.StartAsync();
        try
        {
            await body(app);
        }
        finally
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    // Kucuk sunucu (sahte Gateway ya da tek uc): testin verdigi servisler ve uclarla kalkar
    public static async Task<WebApplication> StartLocalAsync(Action<WebApplication> map, Action<IServiceCollection>? services = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Configuration["Kestrel:Endpoints:Http:Url"] = "http://127.0.0.1:0"; // servisin appsettings 5100 adresi ezilir
        services?.Invoke(builder.Services);
        var fake = builder.Build();
        map(fake);
        await fake.StartAsync();
        return fake;
    }
}
