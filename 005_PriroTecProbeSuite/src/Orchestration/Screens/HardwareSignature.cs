namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// The hardware half of a run's comparison identity — what was physically
/// under the run.
/// </summary>
public sealed record HardwareSignature(
    IReadOnlyList<GpuIdentity> Gpus,
    int? TotalVramMib,
    long? SystemRamMib,
    string? DriverVersion,
    EngineIdentity? Engine,
    bool EngineChanged,
    string? GpuBlock,
    string? MemoryBlock)
{
    /// <summary>
    /// True when both the total VRAM and the system RAM are known and positive.
    /// An absent capacity is not a smaller capacity — it is an unknown one.
    /// </summary>
    public bool CapacityKnown => TotalVramMib is > 0 && SystemRamMib is > 0;

    /// <summary>
    /// The code of the GPU reading's block note, persisted alongside <see cref="GpuBlock"/>.
    /// </summary>
    public string? GpuBlockCode { get; init; }

    /// <summary>
    /// The parameters of the GPU reading's block note.
    /// </summary>
    public IReadOnlyDictionary<string, object>? GpuBlockParams { get; init; }

    /// <summary>
    /// As <see cref="GpuBlockCode"/>, for the memory reading.
    /// </summary>
    public string? MemoryBlockCode { get; init; }

    /// <summary>
    /// As <see cref="GpuBlockParams"/>, for the memory reading.
    /// </summary>
    public IReadOnlyDictionary<string, object>? MemoryBlockParams { get; init; }

    /// <summary>
    /// Reads the current machine's hardware. The engine is left unset.
    /// </summary>
    public static async System.Threading.Tasks.Task<HardwareSignature> CaptureAsync(
        GpuHeadroomReader gpuHeadroom,
        System.Threading.CancellationToken ct = default)
    {
        var gpu = await gpuHeadroom.ReadAsync(ct);
        var mem = SystemMemoryReader.Read();

        var gpus = gpu.Devices.Select(d => new GpuIdentity(d.Index, d.Name, d.TotalMib, d.DriverVersion)).ToList();

        return new HardwareSignature(
            Gpus: gpus,
            TotalVramMib: gpus.Count == 0 ? null : gpus.Sum(g => g.TotalMib),
            SystemRamMib: mem.TotalMib,
            DriverVersion: gpus.Select(g => g.DriverVersion).FirstOrDefault(v => v is not null),
            Engine: null,
            EngineChanged: false,
            GpuBlock: gpu.Block,
            MemoryBlock: mem.Block)
        {
            GpuBlockCode = gpu.BlockNote?.Code,
            GpuBlockParams = gpu.BlockNote?.Params,
            MemoryBlockCode = mem.BlockNote?.Code,
            MemoryBlockParams = mem.BlockNote?.Params
        };
    }

    /// <summary>
    /// Folds in the engine identities observed across the run.
    /// </summary>
    /// <remarks>
    /// The first distinct identity becomes <see cref="Engine"/>; more than one
    /// distinct identity sets <see cref="EngineChanged"/>. With none observed the
    /// signature is returned unchanged.
    /// </remarks>
    public HardwareSignature WithEngine(IEnumerable<EngineIdentity?> observed)
    {
        var distinct = observed.Where(e => e is not null).Select(e => e!).Distinct().ToList();
        return distinct.Count == 0
            ? this
            : this with { Engine = distinct[0], EngineChanged = distinct.Count > 1 };
    }
}

/// <summary>
/// The identity of one GPU: its index, name, total memory and driver version.
/// </summary>
public sealed record GpuIdentity(
    int Index,
    string? Name,
    int TotalMib,
    string? DriverVersion);
