namespace PriroTec.Conductor.Sandbox;

/// <summary>Container temizliginin sonucu: olculebildi mi ve notu.</summary>
public sealed record SandboxCleanup(bool Measured, string Note);
