/*
 * Identifies a build job together with its task and phase numbers.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

public sealed record BuildJobShare(string JobId, int TaskNumber, int PhaseNumber);
