namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>Sistem bellegi okumasi (MiB); okunamadiysa engel notu.</summary>
public sealed record SystemMemoryReading(long? TotalMib, CodedNote? BlockNote)
{
    public bool Observed => BlockNote is null;

    public string? Block => BlockNote?.Text;
}
