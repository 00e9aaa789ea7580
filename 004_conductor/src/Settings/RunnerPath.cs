using System;

namespace PriroTec.Conductor.Settings;

/// <summary>Bir runner+shell adresi icin kayitli calistirici yolu.</summary>
public sealed record RunnerPath(string Runner, string Shell, string Path, DateTimeOffset UpdatedAt);
