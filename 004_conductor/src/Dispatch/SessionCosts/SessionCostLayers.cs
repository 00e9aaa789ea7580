namespace PriroTec.Conductor.Dispatch.SessionCosts;

/// <summary>Harcama katmanlarının adları.</summary>
public static class SessionCostLayers
{
    /// <summary>Koordinatör katmanı.</summary>
    public const string Coordinator = "coordinator";

    /// <summary>Diğer konuşmalar katmanı.</summary>
    public const string Other = "other";

    public static readonly IReadOnlyList<string> All = [Coordinator, Other];
}
