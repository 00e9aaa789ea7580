using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Readiness;

/// <summary>Pre-flight report: every readiness check, measured the moment it is asked. <para><paramref name="Hints"/> is a small forward pointer for a caller: the headline "run what comes next" line; omitted from the payload when null.</para></summary>
public sealed record ReadinessReport(string Project, DateTimeOffset MeasuredAt, IReadOnlyList<ReadinessCheck> Checks, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Hints = null)
{
    public int Broken => Checks.Count(c => c.Result == "broken");
    public int Warnings => Checks.Count(c => c.Result == "warning");
    public int Unmeasured => Checks.Count(c => c.Result == "unmeasured");
}
