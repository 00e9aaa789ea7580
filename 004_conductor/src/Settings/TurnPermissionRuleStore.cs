/*
 * Keeps user-defined turn-permission rules in a SQLite table and maps each row to a
 * TurnPermissionRule. Each read opens its own connection, selects into the private Row class and
 * converts rows with ToRule. Save runs all its steps in one transaction. It first refuses an edit
 * whose id no longer exists, then refuses a rule and intent already stored for the same project,
 * role and lane, and only then updates or inserts and reads the row back. The outcome comes back
 * as a TurnPermissionRuleWrite, so callers can tell a saved rule from a duplicate or a vanished
 * edit without catching exceptions.
 */
using System.Data;
using System.Globalization;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Settings;

/// <summary>A user-saved custom turn-permission rule.</summary>
public sealed record TurnPermissionRule(
    int Id, string Rule, string Intent, string? Project, string? Note, DateTimeOffset UpdatedAt,
    string? Lane = null, string? Role = null);

/// <summary>Save result: <see cref="DuplicateOf"/> refuses a rule stating the same choice again, and
/// <see cref="Missing"/> refuses an edit whose rule was removed meanwhile (so a rule is edited or
/// re-saved, never silently dropped).</summary>
public sealed record TurnPermissionRuleWrite(TurnPermissionRule? Saved, int? DuplicateOf, bool Missing);

public sealed class SqliteTurnPermissionRuleStore(IDbConnectionFactory factory)
    : SqliteRepositoryBase(factory), ITurnPermissionRuleStore, ITurnPermissionRuleSource
{
    private const string Select = "SELECT Id, Rule, Intent, Project, Role, Lane, Note, UpdatedAt FROM TurnPermissionRules";

    public IReadOnlyList<TurnPermissionRule> List()
    {
        using IDbConnection conn = Open();
        // Ordering by Id keeps the returned list stable from one call to the next.
        return [.. conn.Query<Row>("SELECT Id, Rule, Intent, Project, Role, Lane, Note, UpdatedAt FROM TurnPermissionRules ORDER BY Id;")
            .Select(r => r.ToRule())];
    }

    public TurnPermissionRule? Find(int id)
    {
        using IDbConnection conn = Open();
        // Yields null when no row has that id.
        return conn.QueryFirstOrDefault<Row>(
            "SELECT Id, Rule, Intent, Project, Role, Lane, Note, UpdatedAt FROM TurnPermissionRules WHERE Id=@Id;",
            new { Id = id })?.ToRule();
    }

    /// <summary>
    /// A null id means insert and a value means edit that id. Each command is given tx, so the
    /// existence check, the duplicate check and the write all see the same state.
    /// </summary>
    public TurnPermissionRuleWrite Save(int? id, string rule, string intent, string? project, string? role, string? lane, string? note)
        => InTransaction((conn, tx) =>
    {
        // This check has to come first: an UPDATE on a removed id would touch no row, and the
        // later QueryFirst would then throw.
        if (id is { } existing && conn.ExecuteScalar<int?>(
                "SELECT Id FROM TurnPermissionRules WHERE Id=@Id;", new { Id = existing }, transaction: tx) is null)
        {
            return new TurnPermissionRuleWrite(null, null, Missing: true);
        }

        // Dedupe per SameProject + SameRole + SameLane: the same rule + intent is only refused
        // when it would land in the same coordinate. Different role or lane is a distinct choice.
        int? duplicate = conn.ExecuteScalar<int?>(
            "SELECT Id FROM TurnPermissionRules\n" +
            "WHERE Rule=@Rule AND Intent=@Intent AND IFNULL(Project, '')=IFNULL(@Project, '')\n" +
            "  AND IFNULL(Role, '')=IFNULL(@Role, '') AND IFNULL(Lane, '')=IFNULL(@Lane, '') AND Id<>IFNULL(@Id, -1);",
            new { Rule = rule, Intent = intent, Project = project, Role = role, Lane = lane, Id = id }, transaction: tx);
        // In the query above, IFNULL maps null to '', so a null project matches a null project.
        // Id<>IFNULL(@Id,-1) leaves out the row being edited, so re-saving rule 3 unchanged does
        // not match itself, while an insert (null id) is compared with every row.
        if (duplicate is not null)
        {
            return new TurnPermissionRuleWrite(null, duplicate, Missing: false);
        }

        // One parameter object serves both the UPDATE and the INSERT, and the INSERT does not use
        // Id.
        var row = new
        {
            Id = id,
            Rule = rule,
            Intent = intent,
            Project = project,
            Role = role,
            Lane = lane,
            Note = note,
            At = SettingsClock.Now()
        };
        int savedId;
        if (id is { } editId)
        {
            conn.Execute(
                "UPDATE TurnPermissionRules\n" +
                "SET Rule=@Rule, Intent=@Intent, Project=@Project, Role=@Role, Lane=@Lane, Note=@Note, UpdatedAt=@At\n" +
                "WHERE Id=@Id;",
                row,
                tx);
            savedId = editId;
        }
        else
        {
            // last_insert_rowid() runs in the same command on the same connection, so it returns
            // the id of the row just inserted.
            savedId = conn.ExecuteScalar<int>(
                "INSERT INTO TurnPermissionRules (Rule, Intent, Project, Role, Lane, Note, UpdatedAt)\n" +
                "VALUES (@Rule, @Intent, @Project, @Role, @Lane, @Note, @At);\n" +
                "SELECT last_insert_rowid();",
                row,
                tx);
        }

        // Reading the row back returns the values as the table holds them rather than the
        // in-memory arguments.
        Row saved = conn.QueryFirst<Row>(
            "SELECT Id, Rule, Intent, Project, Role, Lane, Note, UpdatedAt FROM TurnPermissionRules WHERE Id=@Id;",
            new { Id = savedId },
            tx);
        return new TurnPermissionRuleWrite(saved.ToRule(), null, Missing: false);
    });

    public bool Delete(int id)
    {
        using IDbConnection conn = Open();
        // Returns true only when a row was removed, so an unknown id gives false.
        return conn.Execute("DELETE FROM TurnPermissionRules WHERE Id=@Id;", new { Id = id }) > 0;
    }

    private sealed class Row
    {
        /// <summary>
        /// SQLite integers are 64-bit, so Id is read as long and narrowed to int in ToRule.
        /// </summary>
        public long Id { get; init; }
        public string Rule { get; init; } = "";
        public string Intent { get; init; } = "";
        public string? Project { get; init; }
        public string? Role { get; init; }
        public string? Lane { get; init; }
        public string? Note { get; init; }
        public string UpdatedAt { get; init; } = "";

        /// <summary>
        /// UpdatedAt is stored as text and parsed with the invariant culture, and Parse throws if
        /// that text is not a valid date. Lane is passed before Role to match the record's trailing
        /// optional parameters.
        /// </summary>
        public TurnPermissionRule ToRule() => new(
            (int)Id, Rule, Intent, Project, Note,
            DateTimeOffset.Parse(UpdatedAt, CultureInfo.InvariantCulture), Lane, Role);
    }
}
