using PriroTec.Conductor.Dispatch;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Provisioning;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// kayitli PAT ata koplarinin (ebeveyn kaydi: PAT_PARENTS) ozet sunumu. Kaydi okuyup
/// her projenin rollerini "kendisine uretici ebeveyn formali tanimli mi" var/yok haritasina,
/// her aktif rolu de "rol duzeyinde tanim var mi" haritasina ve (yalniz developer rolunde) tanimli oldugu projelerin
/// listesine cevirir; <see cref="PatParentsStatusView.CatalogGap"/> cagiranin verdigi degerden
/// doldurulur. Basarili okumada kart hep etkin olarak doner.
/// </summary>
public static class PatParentsStatus
{
    /// <param name="source">kaydi okuyan kaynak — dosya ya da test sahte kaynagi.</param>
    /// <param name="seats">arac serit listesi (her projenin kullandigi rol).</param>
    /// <param name="checkouts">sunucu-yonetimli repo yollari: her checkout'un projesi
    /// de karta girer.</param>
    public static PatParentsStatusView Read(
        IPatParentsSource source,
        IReadOnlyList<LaneSeat> seats,
        IReadOnlyList<ProjectCheckout> checkouts,
        IReadOnlyList<string> resolvableRoles,
        CredentialText? catalogGap)
    {
        PatParentsConfig config;
        bool exists;
        try
        {
            exists = source.Exists;
            config = source.Load();
        }
        catch (Exception e) when (
            e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException
                or ConductorException)
        {
            var detail = e is ConductorException ce ? ce.Code : "kayit cozulemedi ya da okunamadi";
            var code = CodedError.FromTyped(e) ?? CodedError.Of("pat.parents.status.unreadable");
            return new PatParentsStatusView(
                true,
                false,
                detail,
                [],
                [],
                code.Code,
                code.Params,
                null);
        }

        var projects = config.Projects.Keys
            .Concat(seats.Select(s => s.Project))
            .Concat(checkouts.Select(c => c.Project))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(project =>
            {
                var definedRoles = config.Projects.TryGetValue(project, out var roles) ? roles.Keys : [];
                // Devre disi seritlerin rolu proje blogunun kapsamina girmez.
                var projectRoles = definedRoles
                    .Concat(seats
                        .Where(s => !s.IsDisabled && string.Equals(s.Project, project, StringComparison.OrdinalIgnoreCase))
                        .Select(s => s.EffectiveRole))
                    // Repodan cozulebilen roller de her proje blogunda gosterilir.
                    .Concat(resolvableRoles)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(r => r, StringComparer.Ordinal)
                    .Select(role => new PatParentRoleStatus(role, config.FindParent(project, role) is not null))
                    .ToList();
                return new PatParentProjectStatus(project, projectRoles);
            }).ToList();

        var activeRoles = config.Roles.Keys
            .Concat(config.Projects.Values.SelectMany(r => r.Keys))
            .Concat(seats.Select(s => s.EffectiveRole))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(r => r, StringComparer.Ordinal)
            .Select(role => new PatParentRoleSlotStatus(
                role,
                config.Roles.ContainsKey(role),
                string.Equals(role, "developer", StringComparison.OrdinalIgnoreCase)
                    ? [.. config.Projects
                        .Where(p => p.Value.ContainsKey(role))
                        .Select(p => p.Key)
                        .Order(StringComparer.Ordinal)]
                    : []))
            .ToList();

        return new PatParentsStatusView(
            exists,
            true,
            null,
            projects,
            activeRoles,
            null,
            null,
            // Salt okunur katalog listesi servisin kendisinde yok — sunum katmani
            // kendi catalog.yaml parse'indan verebildigini buraya tasir; bilinmediginde bos liste.
            catalogGap is null
                ? Array.Empty<CredentialText>()
                : [catalogGap]);
    }
}
