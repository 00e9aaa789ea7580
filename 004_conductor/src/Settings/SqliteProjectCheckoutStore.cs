/*
 * Stores server-owned project checkout records in a SQLite ProjectCheckouts table through Dapper
 * and maps each row to a ProjectCheckout through the private Row class. Each method opens its own
 * connection and disposes it on return. Project names are trimmed before every query, while paths
 * and branches are passed through unchanged, so a lookup matches a project written by Add even if
 * the caller adds spaces. The three write methods report whether any row was affected.
 */
using System.Globalization;
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// SQLite-backed defter. Ekleme <c>ON CONFLICT DO NOTHING</c> ile yapilir: ayni girdi
/// tekrar gelirse satir ve ozgun <see cref="ProjectCheckout.AddedAt"/> kalir.
/// </summary>
public sealed class SqliteProjectCheckoutStore : SqliteRepositoryBase, IProjectCheckoutStore
{
    public SqliteProjectCheckoutStore(IDbConnectionFactory factory) : base(factory)
    {
    }

    private const string Select = "SELECT Project, Path, AddedAt, ExpectedBranch FROM ProjectCheckouts";

    public IReadOnlyList<ProjectCheckout> List()
    {
        using var db = Open();
        return db.Query<Row>($"{Select} ORDER BY Project, Path;").Select(r => r.ToCheckout()).ToList();
    }

    public IReadOnlyList<ProjectCheckout> ListFor(string project)
    {
        using var db = Open();
        return db.Query<Row>($"{Select} WHERE Project=@Project ORDER BY Path;",
            new { Project = project.Trim() }).Select(r => r.ToCheckout()).ToList();
    }

    public ProjectCheckout? Find(string project, string path)
    {
        using var db = Open();
        // QuerySingleOrDefault returns null when no row matches, and Find then returns null; more
        // than one matching row throws.
        return db.QuerySingleOrDefault<Row>($"{Select} WHERE Project=@Project AND Path=@Path;",
            new { Project = project.Trim(), Path = path })?.ToCheckout();
    }

    public bool Add(string project, string path)
    {
        using var db = Open();
        // When the conflict clause skips the insert, no row is affected and Add returns false, so
        // a repeated add reports no change.
        return db.Execute(
            "INSERT INTO ProjectCheckouts (Project, Path, AddedAt) VALUES (@Project, @Path, @At) ON CONFLICT DO NOTHING;",
            new { Project = project.Trim(), Path = path, At = SettingsClock.Now() }) > 0;
    }

    public bool Remove(string project, string path)
    {
        using var db = Open();
        return db.Execute("DELETE FROM ProjectCheckouts WHERE Project=@Project AND Path=@Path;",
            new { Project = project.Trim(), Path = path }) > 0;
    }

    public bool SetExpectedBranch(string project, string path, string branch)
    {
        using var db = Open();
        // When no row matches, nothing is written and the method returns false, so the checkout
        // has to exist through Add first.
        return db.Execute(
            "UPDATE ProjectCheckouts SET ExpectedBranch=@Branch WHERE Project=@Project AND Path=@Path;",
            new { Project = project.Trim(), Path = path, Branch = branch }) > 0;
    }

    private sealed class Row
    {
        public string Project { get; init; } = "";
        public string Path { get; init; } = "";
        /// <summary>
        /// The timestamp is read back as text and parsed with the invariant culture in ToCheckout;
        /// a stored value that does not parse throws there.
        /// </summary>
        public string AddedAt { get; init; } = "";
        public string? ExpectedBranch { get; init; }

        public ProjectCheckout ToCheckout() => new(Project, Path,
            DateTimeOffset.Parse(AddedAt, CultureInfo.InvariantCulture), ExpectedBranch);
    }
}
