namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Raporun olctugu sureler: test sinifi basina toplam.</summary>
public sealed record TestTimings(IReadOnlyList<TestClassDuration> Classes);
