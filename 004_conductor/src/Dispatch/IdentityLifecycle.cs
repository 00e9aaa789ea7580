/*
 * A status counts as active only when it equals "active" ignoring case, so null or anything else
 * is inactive; a project's apps are filtered by this test.
 */
using PriroTec.Conductor.AppPaths;

namespace PriroTec.Conductor.Dispatch;

/// <summary>Identity kaydinda proje/uygulama/modul durumunun etkin olup olmadigi.</summary>
public static class IdentityLifecycle
{
    public static bool IsActive(string? status) => string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);

    public static IEnumerable<IdentityApp> ActiveApps(IdentityProject project) => project.Apps.Where(a => IsActive(a.Status));
}
