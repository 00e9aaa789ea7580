using PriroTec.Conductor.Cli;

// conductor-cli girisi: Ctrl+C beklemeyi keser, CliApp 130 ile doner.
using var cancel = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    cancel.Cancel();
};
return await CliApp.RunAsync(args, Console.Out, Console.Error, Environment.CurrentDirectory, cancel.Token);
