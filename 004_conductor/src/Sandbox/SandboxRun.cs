using PriroTec.Conductor.Dispatch.Process;

namespace PriroTec.Conductor.Sandbox;

/// <summary>Biten kosunun surec sonucu, imaji ve (varsa) kit uyarisi.</summary>
public sealed record SandboxRun(ProcessResult Process, string Image, string? KitWarning);
