namespace PriroTec.Conductor.Cli;

/// <summary>
/// <c>builds wait</c> / <c>locks wait</c> akisi: isi okur, bitmisse sonucu stdout'a yazar; bitmemisse aralikla yeniden okur,
/// sure dolunca 3 ile cikar. Hatalar <c>turns wait</c> ile ayni kodlarla doner.
/// </summary>
internal sealed class BuildsWaitCommand(
    IBuildSource source,
    TimeProvider time,
    Func<TimeSpan, CancellationToken, Task> delay,
    TextWriter stdout,
    TextWriter stderr)
{
    public async Task<int> RunAsync(BuildsWaitOptions options, CancellationToken ct)
    {
        var deadline = time.GetUtcNow() + options.Timeout;
        try
        {
            while (true)
            {
                var job = await source.ReadAsync(options.JobId, ct);
                if (job.IsDone)
                {
                    await stdout.WriteLineAsync(Line(job));
                    return CliExitCodes.Changed;
                }

                var remaining = deadline - time.GetUtcNow();
                if (remaining <= TimeSpan.Zero)
                {
                    await stderr.WriteLineAsync($"zaman asimi: {CliDuration.Format(options.Timeout)} icinde is bitmedi ({Line(job)})");
                    return CliExitCodes.Timeout;
                }

                await delay(remaining < options.Interval ? remaining : options.Interval, ct);
            }
        }
        catch (InstrumentException e)
        {
            await stderr.WriteLineAsync($"enstruman: {e.Message} -- isin hali okunmadi");
            return e.ExitCode;
        }
    }

    /// <summary>Isin tek satirlik hali.</summary>
    internal static string Line(BuildObservation job) =>
        $"job={job.Id} status={job.Status} outcome={job.Outcome ?? "-"} class={job.Class ?? "-"}";
}
