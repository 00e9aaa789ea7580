namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// One NVIDIA device's memory state, as read by <see cref="GpuHeadroomReader"/>.
/// </summary>
public sealed record GpuDeviceMemory(
    int Index,
    int UsedMib,
    int TotalMib,
    string? Name = null,
    string? DriverVersion = null)
{
    /// <summary>
    /// The headroom left on this device. Derived rather than stored, so a
    /// <see cref="GpuDeviceMemory"/> can never carry an inconsistent value.
    /// </summary>
    public int FreeMib => TotalMib - UsedMib;
}

/// <summary>
/// What <see cref="GpuHeadroomReader"/> reads.
/// </summary>
public sealed record GpuHeadroomReading(
    IReadOnlyList<GpuDeviceMemory> Devices,
    int? MinFreeMib,
    string? Block,
    string Summary)
{
    /// <summary>
    /// True when the reading was not blocked, i.e. <see cref="Block"/> is null.
    /// </summary>
    public bool Observed => Block is null;

    /// <summary>
    /// The coded form of the block reason, when one is available.
    /// </summary>
    public CodedNote? BlockNote { get; init; }
}
