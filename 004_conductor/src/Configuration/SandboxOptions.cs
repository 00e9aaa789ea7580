using PriroTec.AgentCli;

namespace PriroTec.Conductor.Configuration;

/// <summary>
/// .NET sandbox is bounded by Linux runner evidence; extend limits only
/// for these measured constraints and keep boolean env contracts fail-closed
/// (polarity matrix).
///
/// TR: Linux kosu runner'indan gelen kanitla sinirlandirilmis .NET sandbox; yalnizca
/// bu olculmus kisitlamalar icin limitleri genislet ve boolean env sozlesmelerini fail-closed
/// tut (polarite matrisi).
/// </summary>
public sealed class SandboxOptions
{
	/// <summary>
	/// Default runtime image (prod registry location). Override via <c>Conductor:Sandbox:Image</c>
	/// config. Constant kept public for cross-checks.
	/// </summary>
	public const string DefaultImage = "registry.example/platform-prod/prirotec-agent-runtime:latest";

	public string Image { get; set; } = DefaultImage;

	/// <summary>Varsayilan kabuk hedefi.</summary>
	public PriroTec.AgentCli.LaunchTarget Shell { get; set; } = PriroTec.AgentCli.LaunchTarget.Windows;

	/// <summary>Git-for-Windows bash.</summary>
	public string Bash { get; set; } = @"C:\Program Files\Git\bin\bash.exe";

	/// <summary>Worker concurrency gate.</summary>
	public int JobMaxConcurrent { get; set; } = 2;

	/// <summary>Measured 0.593s cold-start keeps 10m conservative.</summary>
	public int JobTimeoutMinutes { get; set; } = 10;

	/// <summary>Measured 35 bytes; 262144 keeps >7000x headroom while bounding pathological bodies.</summary>
	public int InputMaxBytes { get; set; } = 256 * 1024;

	/// <summary>Measured 1341 bytes; 1 MiB keeps large analyses circuit-safe without memory-watch stress.</summary>
	public int ResultMaxBytes { get; set; } = 1024 * 1024;

	/// <summary>
	/// Inline-truncation threshold (16 KiB) for <see cref="PriroTec.Conductor.Dispatch.Runtime.SandboxSummaryBuilder"/>
	/// output.
	/// </summary>
	public int ResultInlineMaxBytes { get; set; } = 16 * 1024;

	/// <summary>Per-excerpt read cap; kept above the 1 MiB result ceiling so a near-max result is not truncated.</summary>
	public int ResultReadMaxBytes { get; set; } = 16 * 1024 * 1024;

	/// <summary>Keeps the runtime image channel "latest" with 24h tool-kit refresh cadence.</summary>
	public int KitRefreshHours { get; set; } = 24;

	/// <summary>
	/// Tazelik esigi KitRefreshHours'tan ayri bir sabittir. 0 = tazelik denetimi kapali.
	/// </summary>
	public int KitMaxAgeMinutes { get; set; } = 60;

	public int KitPullWaitSeconds { get; set; } = 120;

	/// <summary>
	/// Grace added to the in-process revoke timer armed at lane-acquire time, so the
	/// dequeue-handoff + child-spawn + ephemeral-prep + result-read window collapses to a
	/// constant the operator tunes via <c>Conductor:Sandbox:RevokeGraceSeconds</c>.
	/// </summary>
	public int RevokeGraceSeconds { get; set; } = 60;

	/// <summary>Retention: cleanup inventory defaults to 90 days.</summary>
	public int RetentionDays { get; set; } = 90;

	public int ToolWaitSeconds { get; set; } = 30;
}
