namespace PriroTec.Conductor.Sandbox;

/// <summary>Bir sandbox kosusunun girdisi: is kimligi, is klasoru ve kimlik dosyasi.</summary>
public sealed record SandboxRunSpec(string JobId, string JobDir, string IdentityFile);
