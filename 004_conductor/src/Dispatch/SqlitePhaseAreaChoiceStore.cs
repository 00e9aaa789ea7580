using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Dispatch;

// PhaseAreaChoices — at most one unremoved row per (Project, TaskNumber, PhaseNumber). Record
// inserts with INSERT OR IGNORE, so an existing row is kept and read back.
//
// Row is flat on the wire (TaskNumber/PhaseNumber as INTEGER, ChosenAt as TEXT); ToChoice adapts.
public sealed class SqlitePhaseAreaChoiceStore : SqliteRepositoryBase, IPhaseAreaChoiceStore
{
    private const string Columns = "Project, TaskNumber, PhaseNumber, AreaKey, DispatchId, ChosenBy, ChosenAt, DefaultOutcome";

    public SqlitePhaseAreaChoiceStore(IDbConnectionFactory factory) : base(factory) { }

    public PhaseAreaChoice Find(string project, int taskNumber, int phaseNumber)
    {
        using var db = Open();
        return db.QueryFirstOrDefault<Row>("""
            SELECT Project, TaskNumber, PhaseNumber, AreaKey, DispatchId, ChosenBy, ChosenAt, DefaultOutcome FROM PhaseAreaChoices
            WHERE Project=@project AND TaskNumber=@task AND PhaseNumber=@phase AND RemovedAt IS NULL;
            """,
            new { project, task = taskNumber, phase = phaseNumber })?.ToChoice();
    }

    public PhaseAreaChoice Record(PhaseAreaChoice choice)
    {
        // An existing row for the phase is left as it is and returned; ChosenAt crosses the seam
        // as UTC "O" in the invariant culture.
        using var db = Open();
        db.Execute("""
            INSERT OR IGNORE INTO PhaseAreaChoices (Project, TaskNumber, PhaseNumber, AreaKey, DispatchId, ChosenBy, ChosenAt, DefaultOutcome)
            VALUES (@Project, @TaskNumber, @PhaseNumber, @AreaKey, @DispatchId, @ChosenBy, @ChosenAt, @DefaultOutcome);
            """,
            new
            {
                choice.Project, choice.TaskNumber, choice.PhaseNumber, choice.AreaKey, choice.DispatchId, choice.ChosenBy,
                ChosenAt = choice.ChosenAt.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                choice.DefaultOutcome
            });
        return Find(choice.Project, choice.TaskNumber, choice.PhaseNumber)
            ?? throw new InvalidOperationException(Messages.ConductorMessages.Text("worktree.area.choice.unread",
                ("project", choice.Project), ("task", choice.TaskNumber), ("phase", choice.PhaseNumber)));
    }

    // Every open row for the project, ordered by task and phase.
    public IReadOnlyList<PhaseAreaChoice> ListOpen(string project)
    {
        using var db = Open();
        return db.Query<Row>("""
            SELECT Project, TaskNumber, PhaseNumber, AreaKey, DispatchId, ChosenBy, ChosenAt, DefaultOutcome FROM PhaseAreaChoices WHERE Project=@project AND RemovedAt IS NULL ORDER BY TaskNumber, PhaseNumber;
            """,
            new { project })
            .Select(r => r.ToChoice()).ToList();
    }

    // Soft-remove inside one transaction: read the open row, then stamp RemovedAt/RemovedBy
    // rather than deleting it. Returns the removed choice (null if there was none).
    public PhaseAreaChoice Remove(string project, int taskNumber, int phaseNumber, string removedBy, DateTimeOffset at)
    {
        PhaseAreaChoice removed = null;
        InTransaction((db, tx) =>
        {
            var existing = db.QueryFirstOrDefault<Row>("""
                SELECT Project, TaskNumber, PhaseNumber, AreaKey, DispatchId, ChosenBy, ChosenAt, DefaultOutcome FROM PhaseAreaChoices
                WHERE Project=@project AND TaskNumber=@task AND PhaseNumber=@phase AND RemovedAt IS NULL;
                """,
                new { project, task = taskNumber, phase = phaseNumber }, tx);
            if (existing is null) return;
            db.Execute("""
                UPDATE PhaseAreaChoices SET RemovedAt=@at, RemovedBy=@by
                WHERE Project=@project AND TaskNumber=@task AND PhaseNumber=@phase AND RemovedAt IS NULL;
                """,
                new { project, task = taskNumber, phase = phaseNumber, by = removedBy,
                      at = at.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture) }, tx);
            removed = existing.ToChoice();
        });
        return removed;
    }

    // Deletes the open row only if this dispatch recorded it, so a row recorded under another
    // dispatch is left alone. True if a row was deleted.
    public bool Withdraw(string project, int taskNumber, int phaseNumber, string dispatchId)
    {
        using var db = Open();
        return db.Execute("""
            DELETE FROM PhaseAreaChoices
            WHERE Project=@project AND TaskNumber=@task AND PhaseNumber=@phase AND DispatchId=@dispatchId AND RemovedAt IS NULL;
            """,
            new { project, task = taskNumber, phase = phaseNumber, dispatchId }) > 0;
    }

    // Flat wire row — TaskNumber/PhaseNumber arrive as long, ChosenAt as TEXT ISO 8601
    // (DateTimeOffset.Parse / ToString("O") at the seam).
    private sealed record Row(
        string Project, long TaskNumber, long PhaseNumber, string AreaKey, string DispatchId,
        string ChosenBy, string ChosenAt, string DefaultOutcome)
    {
        public PhaseAreaChoice ToChoice() => new(
            Project, (int)TaskNumber, (int)PhaseNumber, AreaKey, DispatchId, ChosenBy,
            DateTimeOffset.Parse(ChosenAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
            DefaultOutcome);
    }
}
