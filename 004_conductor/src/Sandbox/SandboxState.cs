/*
 * Holds the sandbox flag and where it came from: "settings" or "derived".
 */
namespace PriroTec.Conductor.Sandbox;

public sealed record SandboxState(bool Enabled, string Source);
