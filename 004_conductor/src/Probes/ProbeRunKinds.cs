namespace PriroTec.Conductor.Probes;

/// <summary>
/// Kosu turleri.
/// </summary>
public static class ProbeRunKinds
{
    /// <summary>Model capability ekseni matrisi.</summary>
    public const string Axis = "axis";

    /// <summary>Baseline Driveability paketi.</summary>
    public const string Driveability = "driveability";

    /// <summary>Ceiling paketi.</summary>
    public const string Ceiling = "ceiling";

    /// <summary>Effort paketi.</summary>
    public const string Effort = "effort";

    /// <summary>Bilinen tum kosu turleri.</summary>
    public static IReadOnlyCollection<string> All { get; } = [Axis, Driveability, Ceiling, Effort];

    /// <summary>Screen turleri.</summary>
    public static IReadOnlyCollection<string> Screens { get; } = [Driveability, Ceiling, Effort];

    public static bool IsKnown(string? kind) => kind is not null && All.Contains(kind, StringComparer.Ordinal);

    public static bool IsScreen(string? kind) => kind is not null && Screens.Contains(kind, StringComparer.Ordinal);

    /// <summary>
    /// Bos birakilan tur <see cref="Axis"/> olarak okunur.
    /// </summary>
    public static string FromRow(string? stored) =>
        string.IsNullOrWhiteSpace(stored) ? Axis : stored;
}
