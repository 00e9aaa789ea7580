// Yapimcinin kod tabanindaki kosu turlerinin yerine gecer (stand-in, stubs/probe-corpus): c-code-tasks gorevi
// "run-kinds-is-axis" bu sinifa IsAxis ekletir.
namespace PriroTec.Conductor.Probes;

public static class ProbeRunKinds
{
    public const string Axis = "axis";

    /// <summary>Bos birakilan tur eksen kosusu olarak okunur.</summary>
    public static string FromRow(string? stored) => string.IsNullOrWhiteSpace(stored) ? Axis : stored;
}
