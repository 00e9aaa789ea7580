namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>agent-ops gorev/faz okuma istemcisi (TaskServerClient).</summary>
public interface ITaskServerClient
{
    Task<PhaseDetail> GetPhaseAsync(int taskNumber, int phaseNumber, CancellationToken cancellationToken = default);

    Task<PhaseDetail> GetPhaseAsync(string taskRef, int phaseNumber, CancellationToken cancellationToken = default);

    Task<TaskListPage> ListTasksAsync(string? status = null, string? project = null, string? app = null,
        int? limit = null, int? offset = null, string? sortBy = null, string? sortOrder = null, string? q = null,
        bool openOnly = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PhaseSummary>> ListPhasesAsync(int taskNumber, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PhaseSummary>> ListPhasesAsync(string taskRef, CancellationToken cancellationToken = default);

    Task<PhaseQuestionList> ListPhaseQuestionsAsync(int taskNumber, int phaseNumber, CancellationToken cancellationToken = default);

    Task<TaskTimeline> GetTaskTimelineAsync(int taskNumber, CancellationToken cancellationToken = default);
}
