using PriroTec.Conductor.Hosting;

// Servisin konsol girisi: konagi hazirlar, kurar, tek kullanimlik dashboard linkini yazar ve kapanana dek calisir.
var host = ConductorHost.Prepare(args);
var app = host.Build();
ConsoleSessionLink.WriteOnStart(app, Console.Out);
await host.RunAsync(app);
