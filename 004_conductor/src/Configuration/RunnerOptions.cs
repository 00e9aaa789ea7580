/*
 * Holds two settable strings whose defaults apply until a caller reassigns them.
 */
namespace PriroTec.Conductor.Configuration;

public sealed class RunnerOptions
{
	public string Command { get; set; } = "wsl";

	public string ClaudePath { get; set; } = "claude";
}
