/*
 * Keeps the area chosen for a phase, addressed by project, task and phase number; Remove records
 * who removed it and when, and Withdraw takes a dispatch id.
 */
namespace PriroTec.Conductor.Dispatch;

/// <summary>Fazin secilen alan defteri (SqlitePhaseAreaChoiceStore).</summary>
public interface IPhaseAreaChoiceStore
{
    PhaseAreaChoice Find(string project, int taskNumber, int phaseNumber);

    PhaseAreaChoice Record(PhaseAreaChoice choice);

    PhaseAreaChoice Remove(string project, int taskNumber, int phaseNumber, string removedBy, DateTimeOffset at);

    bool Withdraw(string project, int taskNumber, int phaseNumber, string dispatchId);
}
