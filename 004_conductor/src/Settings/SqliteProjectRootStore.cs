/*
 * Keeps one filesystem path per project in the ProjectRoots table, opening a new connection from
 * the base class for each call. Project names are trimmed before every lookup, write and delete,
 * so " app " and "app" reach the same row. Paths are stored as given. Set adds a row or overwrites
 * the existing one and stamps UpdatedAt from SettingsClock.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using PriroTec.Conductor.Persistence;

using Dapper;

namespace PriroTec.Conductor.Settings;

/// <summary>Settings master DB'sindeki <c>ProjectRoots</c> tablosu — proje koku.</summary>
public sealed class SqliteProjectRootStore : SqliteRepositoryBase, IProjectRootStore
{
    private const string Select = "SELECT Project, Path, UpdatedAt FROM ProjectRoots";

    public SqliteProjectRootStore(IDbConnectionFactory factory) : base(factory)
    {
    }

    public IReadOnlyList<ProjectRoot> List()
    {
        using var db = Open();
        // Rows come back sorted by project name.
        return db.Query<Row>(Select + " ORDER BY Project;").Select(r => r.ToRoot()).ToList();
    }

    public ProjectRoot? Find(string project)
    {
        using var db = Open();
        // Returns null when no row matches the trimmed name.
        return db.QueryFirstOrDefault<Row>(Select + " WHERE Project=@Project;", new { Project = project.Trim() })?.ToRoot();
    }

    public void Set(string project, string path)
    {
        using var db = Open();
        // SQLite accepts ON CONFLICT(Project) only when Project has a unique constraint; on a
        // clash only Path and UpdatedAt change.
        db.Execute(
            "INSERT INTO ProjectRoots (Project, Path, UpdatedAt) VALUES (@Project, @Path, @At)\n"
            + "ON CONFLICT(Project) DO UPDATE SET Path=excluded.Path, UpdatedAt=excluded.UpdatedAt;",
            new { Project = project.Trim(), Path = path, At = SettingsClock.Now() });
    }

    public bool Delete(string project)
    {
        using var db = Open();
        // True when a row was removed, false when the project had none.
        return db.Execute("DELETE FROM ProjectRoots WHERE Project=@Project;", new { Project = project.Trim() }) > 0;
    }

    private sealed class Row
    {
        public string Project { get; init; } = "";
        public string Path { get; init; } = "";
        public string UpdatedAt { get; init; } = "";

        /// <summary>
        /// UpdatedAt is stored as text and parsed with the invariant culture; text that is not a
        /// valid date throws here.
        /// </summary>
        public ProjectRoot ToRoot() => new(Project, Path, System.DateTimeOffset.Parse(UpdatedAt, System.Globalization.CultureInfo.InvariantCulture));
    }
}
