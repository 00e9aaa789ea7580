using System;
using System.Collections.Generic;

namespace PriroTec.Conductor.Dispatch.Pat;

/// <summary>Proje-eksenli parent + prepare lease-omru. <see cref="Projects"/>[proje][rol] → parent; (proje, rol) bos ise
/// rol-genel legacy <see cref="Roles"/>[rol] geri-donusu.</summary>
public sealed record PatParentsConfig(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Projects,
                                     int PrepareLeaseLifetimeSeconds = PatParentsConfig.DefaultPrepareLeaseLifetimeSeconds)
{
    public const int DefaultPrepareLeaseLifetimeSeconds = 43200;

    public static readonly PatParentsConfig Empty = new(
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase));

    /// <summary>Rol-genel legacy parent'lar (proje-ozgul kayit yoksa geri-donus).</summary>
    public IReadOnlyDictionary<string, string> Roles { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string? FindParent(string project, string role)
    {
        if (Projects.TryGetValue(project, out var projectRoles) && projectRoles.TryGetValue(role, out var projectParent))
        {
            return projectParent;   // Proje-ozgul kayit onceligi.
        }
        return Roles.TryGetValue(role, out var roleParent) ? roleParent : null;   // Rol-genel legacy geri-donusu.
    }
}
