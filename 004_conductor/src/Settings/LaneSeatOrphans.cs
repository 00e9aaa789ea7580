/*
 * Finds a project's seats whose lane name disagrees with the name their identity would produce.
 * `Read` filters seats by project ignoring case, sorts them by lane and keeps only those for which
 * `Reason` returns text. `Reason` rejects seats with zero or several area selectors, or with the
 * '*' selector. Otherwise it rebuilds the expected name through `LaneSeatProposal` and compares it
 * with the stored name. A proposal name collision becomes a reason instead of an exception.
 */
using PriroTec.Conductor.Dispatch;

namespace PriroTec.Conductor.Settings
{
    /// <summary>
    /// Sahipsiz seat — seat'in adı, kimliğinden (rol, alan, tür) üretilecek
    /// adla örtüşmüyor ya da kimliği hiç ad üretmiyor.
    /// </summary>
    public sealed record LaneSeatOrphan(string Lane, string? Role, string Kind,
        IReadOnlyList<string> Areas, bool Enabled, string Reason);

    public static class LaneSeatOrphans
    {
        /// <summary>Projenin sahipsiz seat'leri, şerit adına göre sıralı.</summary>
        public static IReadOnlyList<LaneSeatOrphan> Read(string project,
            IEnumerable<LaneSeat> seats) => seats
                .Where(s => string.Equals(s.Project, project, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.Lane, StringComparer.OrdinalIgnoreCase)
                .Select(s => { var r = Reason(project, s); return r is null ? null! :
                    new LaneSeatOrphan(s.Lane, s.EffectiveRole, s.Kind,
                        s.Areas.Select(a => a.ToString()).ToList(), !s.IsDisabled, r); })
                .OfType<LaneSeatOrphan>()
                .ToList();

        /// <summary>
        /// Null means the seat is not an orphan, and `Read` drops it through `OfType`; any other
        /// value is the human-readable reason.
        /// </summary>
        public static string? Reason(string project, LaneSeat seat)
        {
            // Only a seat with exactly one selector can match a proposal; for example, two
            // selectors yield a reason that cites the count 2.
            if (seat.Areas.Count != 1)
            {
                return seat.Areas.Count == 0
                    ? "alan listesi bos"
                    : $"{seat.Areas.Count} secici tasiyor; yuva tek alana hizmet eder";
            }

            var selector = seat.Areas[0];
            if (selector.IsAll)
                return "'*' secicisi; tum alanlara hizmet eden yuva yok";

            try
            {
                // An explicit scope wins; without one, a whole-app selector maps to null and any
                // other selector maps to "*".
                string? scope = selector.Scope ?? (selector.IsWholeApp ? null : "*");
                // A project-level selector uses the project-level proposal, so area key and scope
                // play no part.
                var proposal = selector.IsProjectLevel
                    ? LaneSeatProposal.ProjectLevel(project, seat.EffectiveRole, seat.Kind)
                    : LaneSeatProposal.For(project, selector.AreaKey,
                        scope, seat.EffectiveRole, seat.Kind);
                // Only the stored lane is trimmed and the comparison ignores case, so a stored "
                // Foo " matches a proposed "foo".
                return string.Equals(proposal.Lane, seat.Lane.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? null
                    : $"kimligi (rol {seat.EffectiveRole}, alan {selector}, tur {seat.Kind}) '{proposal.Lane}' adini uretir";
            }
            catch (Errors.ConductorException e) when (e.Code == "lane.proposal.name.collision")
            {
                // Only the collision code is caught; any other `ConductorException` escapes
                // `Reason` and therefore `Read`.
                return "kimligi ad uretmez (" + e.Code + ")";
            }
        }
    }
}
