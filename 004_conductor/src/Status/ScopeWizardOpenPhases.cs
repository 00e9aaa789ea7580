/*
 * Fills open-phase counts into wizard loss questions by asking the task server once per distinct
 * app for scope losses and once per distinct subject for name losses, one query after another.
 * Each query runs under its own timeout linked to the caller's token, and an expected failure
 * becomes error text instead of an exception. The results are then mapped back onto every loss. A
 * measured count sets the phases and task refs; otherwise an unmeasured text naming the subject
 * and the error is set.
 */
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Status;

public static class ScopeWizardOpenPhases
{
    public const int SampleSize = 5;

    public static async Task<IReadOnlyList<ScopeWizardLossQuestion>> FillAsync(
       ITaskServerClient client,
       string project,
       IReadOnlyList<ScopeWizardLossQuestion> losses,
       TimeSpan timeout,
       CancellationToken ct)
    {
        // With an empty input there are no server calls, and the same list is returned.
        if (losses.Count == 0) return losses;

        // Keys are compared case-insensitively, so "Api" and "api" share one read, and the lookups
        // below find it under either spelling.
        var byScope = new Dictionary<string, Read<IReadOnlyDictionary<string, OpenWorkCount>>>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in losses.Where(l => !l.IsNameLoss).Select(l => l.App).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var app0 = app;
            byScope[app] = await ReadAsync(timeout, ct,
               token => client.CountOpenPhasesByScopeAsync(project, app0, SampleSize, token));
        }

        var bySubject = new Dictionary<string, Read<OpenWorkCount>>(StringComparer.OrdinalIgnoreCase);
        foreach (var subject in losses.Where(l => l.IsNameLoss).Select(l => l.App).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var subject0 = subject;
            bySubject[subject] = await ReadAsync(timeout, ct,
               token => SubjectAsync(client, project, subject0, token));
        }

        return losses.Select(l =>
        {
            OpenWorkCount? count;
            string unmeasured;
            if (l.IsNameLoss)
            {
                var read = bySubject[l.App];
                count = read.Value;
                // The error is read here but only used on the unmeasured path below, where the
                // count is null.
                unmeasured = read.Error!;
            }
            else
            {
                var read = byScope[l.App];
                // A scope missing from a successful read counts as zero. For example, a read
                // returning only "core" gives scope "ui" the None count. A failed read stays null,
                // so the loss is reported as unmeasured.
                count = read.Value is null ? null : read.Value.GetValueOrDefault(l.Scope) ?? None;
                unmeasured = read.Error!;
            }

            if (count is not null)
            {
                return l with
                {
                    OpenPhases = count.Phases,
                    OpenPhasesUnmeasured = null,
                    OpenTaskRefs = count.Refs,
                };
            }

            var name = UnmeasuredSubject(l);
            return l with
            {
                OpenPhases = null,
                OpenTaskRefs = null,
                OpenPhasesUnmeasured = ScopeText.Of(
                    "scope.wizard.unmeasured",
                    $"{name}: acik faz sayisi OLCULEMEDI ({unmeasured})",
                    ("what", "phases"),
                    ("subject", name),
                    ("error", unmeasured)),
            };
        }).ToList();
    }

    /// <summary>
    /// Scope losses are named as app and scope, for example "api/core".
    /// </summary>
    private static string UnmeasuredSubject(ScopeWizardLossQuestion loss)
       => loss.IsNameLoss ? loss.App : $"{loss.App}/{loss.Scope}";

    /// <summary>
    /// Lists the open tasks of the subject's app and, when the key names a module, keeps only tasks
    /// whose trimmed module matches it case-insensitively. It then counts them with the shared
    /// sample size.
    /// </summary>
    private static async Task<OpenWorkCount> SubjectAsync(
       ITaskServerClient client,
       string project,
       string subject,
       CancellationToken ct)
    {
        var app = WorktreeAreaKey.AppOf(subject);
        var open = await client.ListOpenTasksAsync(project, app, ct);
        var module = WorktreeAreaKey.ModuleOf(subject);
        return await client.CountOpenWorkAsync(
           module is null
              ? open
              : open.Where(t => string.Equals(t.Module?.Trim(), module, StringComparison.OrdinalIgnoreCase)),
           SampleSize,
           ct);
    }

    /// <summary>
    /// Shared zero count with no refs, used for scopes absent from a successful read.
    /// </summary>
    private static readonly OpenWorkCount None = new(0, 0, []);

    private static async Task<Read<T>> ReadAsync<T>(
       TimeSpan timeout,
       CancellationToken ct,
       Func<CancellationToken, Task<T>> read) where T : class
    {
        // Either the caller's cancellation or the timeout cancels the read. The using statement
        // disposes the linked source.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            return new Read<T>(await read(cts.Token), null);
        }
        catch (Exception error) when (ExpectedFailures.IsExpected(error, ct))
        {
            // Exceptions rejected by the filter propagate. A caught cancellation is reported as a
            // timeout in whole seconds, so 30 seconds gives "30 sn".
            return new Read<T>(null, error is OperationCanceledException
               ? $"zaman asimi ({timeout.TotalSeconds:0} sn)"
               : ConductorException.Describe(error));
        }
    }

    /// <summary>
    /// Holds either a value or an error text for one query.
    /// </summary>
    private sealed record Read<T>(T? Value, string? Error) where T : class;
}
