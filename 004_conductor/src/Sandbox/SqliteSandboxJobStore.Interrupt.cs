namespace PriroTec.Conductor.Sandbox;

public sealed partial class SqliteSandboxJobStore
{
    /// <summary>Servis yeniden basladiginda acik kalan isi Done + Error + Condition olarak kapatir;
    /// baslamis bir isin yazimlari yarim kalmis olabilir.</summary>
    public static SandboxJobRecord Interrupt(SandboxJobRecord record, DateTimeOffset at) => record with
    {
        Status = SandboxJobStatus.Done,
        FinishedAt = at,
        Outcome = SandboxJobOutcome.Error,
        Class = SandboxJobClass.Condition,
        Code = SandboxJobCodes.Interrupted,
        Note = InterruptedNote,
        PartialWritePossible = record.StartedAt is not null,
        ServiceRestartedAt = record.StartedAt is not null ? at : null,
    };
}
