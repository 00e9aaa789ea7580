namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// A line of the agent's area options in a brief: the area, with its label and description when known.
/// </summary>
public sealed record PhaseAreaCandidate(string Area, string? Label, string? About)
{
	public string Line() => Label is not null || About is not null
		? $"- {Area} -- " + string.Join(": ", new[] { Label, About }.Where(s => s is not null))
		: $"- {Area}";
}

/// <summary>
/// The area a build phase chooses to write under. `none` records that no area applies and carries no key.
/// </summary>
public sealed record PhaseArea(string Source, string? Key)
{
	public static PhaseArea NoArea { get; } = new PhaseArea("none", null);

	public bool HasRecord => Key is not null && Source != "none";

	public string Describe() => HasRecord
		? $"{Key} ({Source})"
		: PriroTec.Conductor.Messages.ConductorMessages.Text("build.area.none");

	/// <summary>
	/// The stored columns as a choice: an unknown source or a missing key gives null. `none` reads with no key.
	/// </summary>
	public static PhaseArea? FromColumns(string? source, string? key)
	{
		if (string.IsNullOrWhiteSpace(source)) return null;
		var s = source.Trim();
		if (s == "none") return NoArea;
		if (string.IsNullOrWhiteSpace(key)) return null;
		if (s is not ("own" or "uses" or "uses-default" or "given" or "app-route" or "shared")) return null;
		return new PhaseArea(s, key.Trim());
	}
}
