/*
 * Resolves a project's language and user language by asking the identity client for its project
 * list, with the caller's token plus a ten-second limit. The slug is matched case-insensitively. A
 * blank language falls back to Default, and a blank user language falls back to the project
 * language. A missing client, a timeout, an expected read failure or an unlisted slug gives
 * Unmeasured for both values with a warning.
 */
using PriroTec.Conductor.AppPaths;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Warning is null only when the project was found.
/// </summary>
public sealed record TurnLanguage(string Value, string User, string? Warning);

/// <summary>
/// Identity held <c>Language</c>/<c>UserLanguage</c> for the resolved project. A project without a
/// language falls back to <see cref="Default"/>; a project that cannot be read or is not registered
/// stays <c>unmeasured</c> and warns.
/// </summary>
public static class TurnProjectLanguage
{
    public const string Default = "tr";
    public const string Unmeasured = "unmeasured";
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);

    public static async Task<TurnLanguage> ReadAsync(IIdentityClient identity, string project, CancellationToken ct)
    {
        if (identity == null)
        {
            return Unread(project, ConductorMessages.Text("turn.warning.language.unmeasured#part.client.missing"));
        }

        // Either the caller's token or the timeout cancels the read.
        using var timed = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timed.CancelAfter(ReadTimeout);
        try
        {
            var registry = await identity.ListProjectsAsync(timed.Token);
            return Of(registry, project);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Unread(project, ConductorMessages.Text(
                "turn.warning.language.unmeasured#part.timeout", ("seconds", $"{ReadTimeout.TotalSeconds:0}")));
        }
        catch (Exception ex) when (ex is HttpRequestException or ConductorException || ExpectedFailures.IsExpected(ex))
        {
            return Unread(project, ConductorMessages.Text(
                "turn.warning.language.unmeasured#part.read.failed", ("error", SecretRedaction.Apply(ex.Message))));
        }
    }

    /// <summary>Pure projection of the registry reply onto the resolver's shape.</summary>
    public static TurnLanguage Of(IdentityProjectList registry, string project)
    {
        // If slugs differ only by case, the first match wins.
        var entry = registry.Items.FirstOrDefault(p => string.Equals(p.Slug, project, StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            return Unread(project, ConductorMessages.Text("turn.warning.language.unmeasured#part.project.missing", ("project", project)));
        }

        // For example, Language " en " with a blank UserLanguage gives ("en", "en"), and both
        // blank gives (Default, Default).
        var value = string.IsNullOrWhiteSpace(entry.Language) ? Default : entry.Language.Trim();
        var user = string.IsNullOrWhiteSpace(entry.UserLanguage) ? value : entry.UserLanguage.Trim();
        return new TurnLanguage(value, user, null);
    }

    private static TurnLanguage Unread(string project, string reason)
    {
        return new TurnLanguage(Unmeasured, Unmeasured, ConductorMessages.Text(
            "turn.warning.language.unmeasured", ("project", project), ("reason", reason), (Unmeasured, Unmeasured)));
    }
}
