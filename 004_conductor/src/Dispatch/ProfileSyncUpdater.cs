/*
 * Keeps the profile-sync global tool current by running dotnet tool update and classifying the run
 * by versions read before and after. Startup and operator calls both go through UpdateAsync, which
 * hands RunAsync to the shared flight object; RunAsync takes the tool lock, runs the process under
 * a timeout and reads the installed version again. Every finished run passes through Record, which
 * stores it as Last under the gate lock and logs it. Summaries, output and facts pass through
 * SecretRedaction before they are stored.
 */
using System.ComponentModel;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// <c>profile-sync</c> aracini <c>dotnet tool update --global</c> ile gunceller ve kurulumu
/// SONRA yeniden olcer; sonuc yalniz olculen surume gore basarili sayilir.
/// </summary>
public sealed class ProfileSyncUpdater(
    IProcessRunner processRunner,
    IOptions<ConductorOptions> options,
    IProfileSyncVersionReader versionReader,
    ProfileSyncToolLock toolLock,
    Microsoft.Extensions.Logging.ILogger<ProfileSyncUpdater> logger,
    IHostApplicationLifetime? lifetime = null,
    TimeProvider? clock = null)
    : PriroTec.Conductor.Hosting.IShutdownDrain
{
    public const string StartupTrigger = "acilis";
    public const string OperatorTrigger = "guncelle";
    /// <summary>
    /// Caps the combined process output that Tail keeps, counted from the end.
    /// </summary>
    public const int OutputTailChars = 2000;
    public const string ActionExtension = "action";
    public const string UpdateAction = "profile.sync.update";

    private readonly SingleFlight<ProfileSyncUpdateResult> flight = new();
    /// <summary>
    /// Guards last, which Record writes and the Last property reads, possibly from different
    /// threads.
    /// </summary>
    private readonly object gate = new();
    private ProfileSyncUpdateResult? last;

    public static IReadOnlyList<string> BuildUpdateArgs(ProfileSyncOptions profileSync) =>
        ["tool", "update", "--global", profileSync.PackageId, "--add-source", profileSync.PackageSource];

    /// <summary>
    /// Produces the quoted command text used in failure summaries and in the command fact.
    /// </summary>
    public static string UpdateCommandOf(ProfileSyncOptions profileSync) =>
        $"'dotnet {string.Join(' ', BuildUpdateArgs(profileSync))}'";

    public ProfileSyncUpdateResult? Last
    {
        get
        {
            lock (gate)
            {
                return last;
            }
        }
    }

    /// <summary>Acilista kurulu surumu olcer ve olculebiliyorsa en son surume gunceller.</summary>
    public async Task<ProfileSyncUpdateResult> EnsureAtStartupAsync(CancellationToken cancellationToken)
    {
        // If the version cannot be read here, startup records an "unmeasured" result and runs no
        // update at all.
        var before = ProfileSyncRunner.EvaluateMachineVersion(await versionReader.ReadAsync(cancellationToken));
        if (!before.Measured)
        {
            return Record(Result(
                "unmeasured",
                StartupTrigger,
                before,
                before,
                $"kurulu surum OLCULEMEDI ({before.Reading.Evidence}); guncelleme denenmedi, surum guncel SAYILMADI.",
                null,
                null));
        }

        logger.LogInformation(
            "profile-sync {Installed} (minimum {Minimum}); acilista en son surume guncelleniyor",
            before.Reading.Version,
            before.Minimum);
        // RunAsync reads the installed version again, so this startup reading only decides whether
        // an update is attempted.
        var result = await UpdateAsync(StartupTrigger, cancellationToken);
        // A failed startup update is only logged; the result is returned, not thrown, so startup
        // continues with the installed version.
        if (!result.Succeeded)
        {
            logger.LogWarning(
                "profile-sync acilis guncellemesi {Outcome}: {Summary}; eldeki surumle devam ediliyor",
                result.Outcome,
                result.Summary);
        }

        return result;
    }

    /// <summary>
    /// The caller's token goes only to JoinOrStart; the run itself is cancelled by application
    /// shutdown, not by this token.
    /// </summary>
    public Task<ProfileSyncUpdateResult> UpdateAsync(string trigger, CancellationToken cancellationToken) =>
        flight.JoinOrStart(() => RunAsync(trigger), cancellationToken);

    public Task DrainAsync(CancellationToken cancellationToken) => flight.DrainAsync(cancellationToken);

    private async Task<ProfileSyncUpdateResult> RunAsync(string trigger)
    {
        // Yields so the rest runs asynchronously and JoinOrStart gets a task back before the
        // version read or process start.
        await Task.Yield();
        // With no lifetime supplied, the run can only be cut short by the timeout.
        var stopping = lifetime?.ApplicationStopping ?? CancellationToken.None;
        var profileSync = options.Value.ProfileSync;
        var before = ProfileSyncRunner.EvaluateMachineVersion(await versionReader.ReadAsync(stopping));

        using var _ = await toolLock.EnterUpdateAsync(stopping);
        // Zero or negative settings are raised to one second, e.g. UpdateTimeoutSeconds 0 gives a
        // 1 s timeout.
        var timeout = TimeSpan.FromSeconds(Math.Max(1, profileSync.UpdateTimeoutSeconds));
        // Links to the shutdown token so either shutdown or the timeout cancels the process.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        timeoutSource.CancelAfter(timeout);

        ProcessResult process;
        try
        {
            // Win32Exception here means the dotnet executable could not be started; the after
            // version is then left null.
            process = await processRunner.RunAsync("dotnet", BuildUpdateArgs(profileSync), null, null, null, null, timeoutSource.Token);
        }
        catch (Win32Exception ex)
        {
            return Record(Result("failed", trigger, before, null, $"'dotnet' calistirilamadi: {ex.Message}", null, null)
                with { Facts = Facts(profileSync, ex.Message) });
        }
        catch (OperationCanceledException) when (!stopping.IsCancellationRequested)
        {
            return Record(Result("timeout", trigger, before, null, $"guncelleme {timeout.TotalSeconds:0} sn icinde bitmedi; surec agaci olduruldu.", null, null)
                with { Facts = Facts(profileSync, timeoutSeconds: (int)timeout.TotalSeconds) });
        }

        var output = Tail(process);
        if (!process.Success)
        {
            // Reads the version again after a non-zero exit, so the result shows what is installed
            // despite the failure.
            var failedAfter = ProfileSyncRunner.EvaluateMachineVersion(await versionReader.ReadAsync(stopping));
            return Record(Result("failed", trigger, before, failedAfter, $"{UpdateCommandOf(profileSync)} exit {process.ExitCode}.", process.ExitCode, output)
                with { Facts = Facts(profileSync) });
        }

        var after = ProfileSyncRunner.EvaluateMachineVersion(await versionReader.ReadAsync(stopping));
        ProfileSyncUpdateResult result;
        if (after.Measured)
        {
            if (after.Satisfied)
            {
                var previous = before.Reading.Version;
                // A null previous version means the before-read failed; any change, e.g. 1.2.0 to
                // 1.3.0, is "updated", and an equal version falls to "current".
                if (previous is null || previous != after.Reading.Version)
                {
                    result = Result(
                        before.Measured ? "updated" : "before-unmeasured",
                        trigger,
                        before,
                        after,
                        $"{Version(before) ?? "olculemedi"} -> {after.Reading.Version} (minimum {after.Minimum}).",
                        0,
                        output)
                        with { Facts = Facts(profileSync, evidence: before.Measured ? null : before.Reading.Evidence) };
                }
                else
                {
                    result = Result("current", trigger, before, after, $"{previous} kaynaktaki en son surum; degisiklik yok (minimum {after.Minimum}).", 0, output);
                }
            }
            else
            {
                // Exit code 0 alone does not count as success when the measured version is still
                // below the minimum.
                result = Result(
                    "below-minimum",
                    trigger,
                    before,
                    after,
                    $"guncelleme exit 0 ama kurulu {after.Reading.Version} < minimum {after.Minimum} "
                        + $"(kaynak {profileSync.PackageSource} esigi karsilayan surumu sunmuyor).",
                    0,
                    output)
                    with { Facts = Facts(profileSync, source: profileSync.PackageSource) };
            }
        }
        else
        {
            // Exit code 0 with an unreadable after-version is recorded as "unverified", not as
            // success.
            result = Result("unverified", trigger, before, after, $"guncelleme exit 0 ama yeni surum OLCULEMEDI ({after.Reading.Evidence}).", 0, output)
                with { Facts = Facts(profileSync, evidence: after.Reading.Evidence) };
        }

        return Record(result);
    }

    /// <summary>
    /// The timestamp comes from the injected clock, or the system clock if none was given; the
    /// minimum is always taken from the before verdict.
    /// </summary>
    private ProfileSyncUpdateResult Result(
        string outcome,
        string trigger,
        ProfileSyncVersionVerdict before,
        ProfileSyncVersionVerdict? after,
        string summary,
        int? exitCode,
        string? output) =>
        new(
            outcome,
            trigger,
            (clock ?? TimeProvider.System).GetUtcNow(),
            Version(before),
            after is null ? null : Version(after),
            before.Minimum.ToString(),
            SecretRedaction.Apply(summary),
            exitCode,
            output is null ? null : SecretRedaction.Apply(output));

    /// <summary>
    /// The command entry is always filled; the other keys are present with null values unless a
    /// caller passes them.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Facts(
        ProfileSyncOptions profileSync,
        string? error = null,
        int? timeoutSeconds = null,
        string? evidence = null,
        string? source = null) =>
        ErrorParams.Of(new (string, object?)[]
        {
            ("command", SecretRedaction.Apply(UpdateCommandOf(profileSync))),
            ("error", error is null ? null : SecretRedaction.Apply(error)),
            ("timeoutSeconds", timeoutSeconds),
            ("evidence", evidence is null ? null : SecretRedaction.Apply(evidence)),
            ("source", source is null ? null : SecretRedaction.Apply(source)),
        });

    /// <summary>
    /// Stores the result before logging, so Last already reflects the run when the log line is
    /// written.
    /// </summary>
    private ProfileSyncUpdateResult Record(ProfileSyncUpdateResult result)
    {
        lock (gate)
        {
            last = result;
        }

        if (result.Succeeded)
        {
            logger.LogInformation(
                "profile-sync guncelleme ({Trigger}) {Outcome}: {Summary}",
                result.Trigger,
                result.Outcome,
                result.Summary);
        }
        else
        {
            // Failures also log the trimmed and redacted process output; successes log only the
            // summary.
            logger.LogWarning(
                "profile-sync guncelleme ({Trigger}) {Outcome}: {Summary} {Output}",
                result.Trigger,
                result.Outcome,
                result.Summary,
                result.Output);
        }

        return result;
    }

    /// <summary>
    /// Yields null when the reading has no version, which Result stores as-is.
    /// </summary>
    private static string? Version(ProfileSyncVersionVerdict verdict) => verdict.Reading.Version?.ToString();

    private static string Tail(ProcessResult process)
    {
        // Trims stdout and stderr and joins them with a newline, skipping whichever is empty.
        var text = string.Join("\n", new[] { process.Stdout.Trim(), process.Stderr.Trim() }.Where(t => t.Length > 0));
        // With 2,500 characters of text the result is "[500 karakter kirpildi] " followed by the
        // last 2,000 characters.
        return text.Length > OutputTailChars
            ? $"[{text.Length - OutputTailChars} karakter kirpildi] {text.Substring(text.Length - OutputTailChars)}"
            : text;
    }
}
