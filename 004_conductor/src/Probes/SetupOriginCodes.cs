using System.Collections.Generic;

namespace PriroTec.Conductor.Probes;

/// <summary>Wire codes for how a setup was decided, degradations included.</summary>
public static class SetupOriginCodes
{
    public const string CatalogPin = "probe.setup.origin.catalog.pin";
    public const string AutoResolved = "probe.setup.origin.auto.resolved";
    public const string CatalogUnreadable = "probe.setup.origin.catalog.unreadable";

    public static readonly IReadOnlyList<string> All = [CatalogPin, AutoResolved, CatalogUnreadable];
}
