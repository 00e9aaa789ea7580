using System;
using System.Collections.Generic;
using System.Linq;
using PriroTec.Conductor.Auth;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Settings.Secrets;

namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>Mevcut anahtar şeması: provision edilen her şey mint edilebilir ≡ hedeflenebilir PAT'tir.</summary>
public sealed record CredentialSlot(CredentialSlotKind Kind, string? Project = null, string? Role = null, int? FolderId = null)
{
    public static readonly CredentialSlot Gateway = new(CredentialSlotKind.Gateway);

    /// <summary>Kaldırılmış koordinatör yuvasının anahtarı (kayıtlı kalmış bir yuvayı tanımak için).</summary>
    public const string RetiredCoordinatorKey = "coordinator";

    public static CredentialSlot Parent(string project, string role) => new(
        CredentialSlotKind.Parent,
        Slug(project, "credential.slot.project.invalid", "proje"),
        Slug(role, "credential.slot.role.invalid", "rol"));

    public static CredentialSlot WorkFolder(int folderId, string role) =>
        new(CredentialSlotKind.WorkFolder, Project: null, Role: Slug(role, "credential.slot.role.invalid", "rol"), FolderId: folderId);

    public string Key => Kind switch
    {
        CredentialSlotKind.Gateway => "gateway",
        CredentialSlotKind.WorkFolder => WorkFolderKey(FolderId!.Value),
        _ => "parent:" + Project + ":" + Role
    };

    public static string WorkFolderKey(int folderId) => "work-folder:" + folderId;

    /// <summary>Yalnız gateway yuvası projeleri sunucuya çözdürür.</summary>
    public bool ServerResolvesProjects => Kind == CredentialSlotKind.Gateway;

    /// <summary>Yuvanın profil eşlemesinde kullanılan anahtar:
    /// <c>gateway</c>, <c>work-folder</c> (tüm work-folder yuvaları için tek anahtar), <c>parent:{rol}</c>.</summary>
    public string MappingKey => Kind switch
    {
        CredentialSlotKind.Parent => CredentialProfileMap.ParentKey(Role!),
        CredentialSlotKind.WorkFolder => CredentialProfileMap.WorkFolderKey,
        _ => Key
    };

    /// <summary>Değeri küçük harfe indirip doğrular: boş, boşluklu ya da ':' içeren değer reddedilir.</summary>
    internal static string Slug(string value, string code, string what)
    {
        var slug = (value ?? "").Trim().ToLowerInvariant();
        if (slug.Length == 0 || slug.Any(c => char.IsWhiteSpace(c) || c == ':'))
            throw ConductorException.Rejected(code, what + " '" + value + "' gecersiz (bos, bosluklu ya da ':' iceriyor).", null, ErrorParams.Of(("value", value)));
        return slug;
    }
}

/// <summary>Bir yuvanın profil slug'ı. Gateway<see cref="CredentialProfileMap.GatewayProfile"/>,
/// work-folder yuvaları<see cref="CredentialProfileMap.WorkFolderProfile"/> olarak sabit çözülür;
/// parent slug'ı kayıtlı eşlemeden ya da katalogdan gelir.</summary>
public sealed record CredentialProfileMapping(string Key, string ProfileSlug, string? ActorRole, string Source);

/// <summary>Bir parent rolünün ortak çözümü: kayıtlı eşleme, yoksa katalogdaki tek aktif aday;
/// aksi halde eşleme yoktur ve neden bildirilir.</summary>
public sealed record ParentMappingResolution(string Key, string Role, CredentialProfileMapping? Mapping,
    IReadOnlyList<string> Candidates, CredentialText? Reason);

/// <summary>Yuva anahtarı ↔ profil slug'ı eşlemesi.
/// Parent PAT'i parent:{rol} anahtarıyla; gateway, conductor-operational profiliyle; work-folder
/// PAT'i agent-mcp profiliyle eşlenir. <see cref="ExcludedProfile"/> hiçbir yuvaya eşlenmez.</summary>
public static class CredentialProfileMap
{
    public const string GatewayProfile = "conductor-operational";
    public const string WorkFolderKey = "work-folder";
    public const string WorkFolderProfile = "agent-mcp";

    /// <summary>Hiçbir yuvaya eşlenemeyen slug (reddedilir).</summary>
    public const string ExcludedProfile = "agent-runtime-host";

    public static string ParentKey(string role) => "parent:" + role.Trim().ToLowerInvariant();

    /// <summary>parent:{rol} anahtarından rol; altsız parent anahtarı geçerli parent yuvası değildir.</summary>
    public static string? ParentRole(string key)
    {
        var normalizedKey = key.Trim().ToLowerInvariant();
        if (!normalizedKey.StartsWith("parent:", StringComparison.Ordinal) || normalizedKey.Length <= "parent:".Length) return null;
        return normalizedKey["parent:".Length..];
    }

    /// <summary>Anahtarın sabit varsayılanı. Parent anahtarı <see langword="null"/>: onu
    /// katalog aday listesiyle birlikte <see cref="ResolveParent"/> çözer.</summary>
    public static CredentialProfileMapping? Default(string key)
    {
        var normalizedKey = key.Trim().ToLowerInvariant();
        if (normalizedKey == "gateway") return new CredentialProfileMapping(normalizedKey, GatewayProfile, null, "default");
        if (normalizedKey == WorkFolderKey) return new CredentialProfileMapping(normalizedKey, WorkFolderProfile, null, "default");
        return null;
    }

    /// <summary>Rolün parent eşlemesini çözer; okunamayan katalogda ya da birden fazla aday arasında tahmin yoktur.</summary>
    public static ParentMappingResolution ResolveParent(string role, CredentialProfileMapping? stored, ParentProfileCatalogRead? catalog)
    {
        var normalizedRole = role.Trim().ToLowerInvariant();
        var key = ParentKey(normalizedRole);
        var candidates = catalog?.Candidates(normalizedRole) ?? Array.Empty<string>();
        if (stored is not null) return new ParentMappingResolution(key, normalizedRole, stored, candidates, null);
        if (catalog is null || !catalog.Readable) return new ParentMappingResolution(key, normalizedRole, null, candidates, UnreadableReason(normalizedRole, catalog));
        return candidates.Count switch
        {
            0 => new ParentMappingResolution(key, normalizedRole, null, candidates, CredentialText.Of(
                "credential.skip.catalog.empty", "katalogda '" + normalizedRole + "' rolu icin aktif parent profil yok; akisa girmez",
                ("role", normalizedRole))),
            1 => new ParentMappingResolution(key, normalizedRole,
                new CredentialProfileMapping(key, candidates[0], null, "catalog"),
                candidates, null),
            _ => new ParentMappingResolution(key, normalizedRole, null, candidates, CredentialText.Of(
                "credential.skip.catalog.ambiguous", $"katalogda '{normalizedRole}' rolu icin birden cok aktif parent profil var ([{string.Join(", ", candidates)}]); PAT " +
                "sekmesinde yuvanin profilini adaylardan secin, secilene kadar akisa girmez",
                ("role", normalizedRole), ("candidates", candidates)))
        };
    }

    /// <summary>Katalog okunamadığında yuvanın akışa neden girmediğini açıklayan metin.</summary>
    internal static CredentialText UnreadableReason(string role, ParentProfileCatalogRead? catalog)
    {
        var subject = role == "*" ? "katalogdan gelecek parent yuvalari" : "'" + role + "' parent yuvasi";
        if (catalog is not null && catalog.Cause is ParentProfileCatalogFailure.GatewayMissing)
            return CredentialText.Of("credential.skip.catalog.nogateway", "gateway PAT'i kurulu olmadigi icin profil katalogu okunamadi; once gateway PAT'ini " + SecretKeys.GatewayPat.Home + " yolundan kurun, " + subject + " o zamana kadar akisa girmez",
                ("role", role),
                ("where", SecretKeys.GatewayPat.Home));
        return CredentialText.Of("credential.skip.catalog.unreadable", $"profil katalogu identity'den okunamadi ({catalog?.Failure ?? "okunmadi"}); identity hatasi giderildikten sonra " +
            $"akisi tekrar deneyin, {subject} o zamana kadar akisa girmez",
            ("role", role), ("detail", catalog?.Failure));
    }

    /// <summary>Doğrulanmış anahtar/slug/rol (tam-anahtar değiştirme için). Geçersiz anahtar,
    /// boş ya da boşluklu slug ve hariç tutulan profil reddedilir.</summary>
    public static (string Key, string Slug, string? Role) Validate(string key, string profileSlug, string? actorRole)
    {
        var normalizedKey = (key ?? "").Trim().ToLowerInvariant();
        if (normalizedKey is not ("gateway" or WorkFolderKey))
        {
            if (!normalizedKey.StartsWith("parent:", StringComparison.Ordinal))
                throw ConductorException.Rejected("credential.mapping.key.invalid", $"'{key}' gecersiz esleme anahtari. Gecerli: gateway, " + WorkFolderKey + ", parent:{rol}"
                    + (normalizedKey == "coordinator" ? " (koordinator yuvasi kalkti; koordinasyon yetkisi calisma klasorunun agent PAT'indedir)." : "."));
            normalizedKey = ParentKey(CredentialSlot.Slug(normalizedKey["parent:".Length..], "credential.mapping.key.invalid", "rol"));
        }
        var profile = (profileSlug ?? "").Trim();
        if (profile.Length == 0 || profile.Any(char.IsWhiteSpace))
            throw ConductorException.Rejected("credential.mapping.profile.required", "profil slug'i zorunlu (bosluksuz).");
        if (string.Equals(profile, ExcludedProfile, StringComparison.OrdinalIgnoreCase))
            throw ConductorException.Rejected("credential.mapping.profile.excluded", "'agent-runtime-host' agent-runtime servis hesabi kredansiyelidir; conductor yuvasi olarak eslenemez.");
        var role = string.IsNullOrWhiteSpace(actorRole) ? null : actorRole.Trim().ToLowerInvariant();
        return (normalizedKey, profile, role);
    }
}

/// <summary>Yuva PAT'inin scope'larına göre yetki ve proje kontrolleri.</summary>
public static class CredentialSlotScopes
{
    /// <summary>Yuvanın PAT'i gereken yetkiyi taşımıyorsa nedeni: parent PAT'i kendi projesinde admin:pat-issue ve
    /// conductor:lane taşımalı; work-folder PAT'i en az bir somut proje taşımalı. Gateway için kontrol yoktur.</summary>
    public static CredentialText? Denial(CredentialSlot slot, IReadOnlyList<string> scopes)
    {
        if (slot.Kind == CredentialSlotKind.Parent)
        {
            if (!Covers(scopes, slot.Project!, "admin", "pat-issue"))
                return CredentialText.Of("credential.denial.patissue", "parent PAT'i '" + slot.Project + "' icin admin:pat-issue tasimiyor; dispatch child mint edemez", ("project", slot.Project));
            if (!Covers(scopes, slot.Project!, "conductor", "lane"))
                return CredentialText.Of("credential.denial.lane", "parent PAT'i '" + slot.Project + "' icin conductor:lane tasimiyor; bu projede dispatch yetkisi yok", ("project", slot.Project));
            return null;
        }
        return slot.Kind == CredentialSlotKind.WorkFolder && Projects(slot, scopes).Count == 0
            ? CredentialText.Of("credential.denial.projects", "agent PAT'i hicbir somut proje tasimiyor")
            : null;
    }

    /// <summary>Yuvanın projeleri: parent için kendi projesi; diğer yuvalar için scope'lardaki somut projeler.</summary>
    public static IReadOnlyList<string> Projects(CredentialSlot slot, IReadOnlyList<string> scopes)
    {
        if (slot.Kind != CredentialSlotKind.Parent) return Concrete(scopes);
        return [slot.Project!];
    }

    /// <summary>Projesi boş olmayan {proje}:admin:pat-issue scope'larındaki somut projeler.</summary>
    public static IReadOnlyList<string> PatIssueProjects(IReadOnlyList<string> scopes) =>
        Concrete(scopes.Where(s =>
        {
            var parts = s.Trim().Split(':');
            return parts.Length == 3 && parts[0].Length > 0 && parts[1] == "admin" && parts[2] == "pat-issue";
        }));

    /// <summary>Scope, hedef projede istenen servis:eylemi karşılıyor mu? İki parçalı scope ve `*` projesi tüm projeleri kapsar.</summary>
    public static bool Covers(IReadOnlyList<string> scopes, string project, string service, string action) => scopes.Any(scope =>
    {
        var parts = scope.Trim().Split(':');
        if (parts.Length == 2) parts = new[] { "*", parts[0], parts[1] };
        if (parts.Length != 3) return false;
        var projectOk = parts[0] == "*" || string.Equals(parts[0], project, StringComparison.OrdinalIgnoreCase);
        return projectOk && string.Equals(parts[1], service, StringComparison.Ordinal) && string.Equals(parts[2], action, StringComparison.Ordinal);
    });

    /// <summary>Scope'lardaki somut proje adlarının sıralı, yinelenmeyen listesi.</summary>
    private static IReadOnlyList<string> Concrete(IEnumerable<string> scopes) =>
        scopes.Select(CallerIdentity.ProjectOf).OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
}
