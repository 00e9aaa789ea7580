/*
 * Stores probe fixture blobs and scenario versions in SQLite through Dapper, and reads versions
 * back with summaries of their fixtures. Seed passes its work to the base class's InTransaction.
 * For each scenario it inserts the fixture rows, then the version row, and then the version's
 * fixture links only when that version row is new. Latest, Find and List load version rows and
 * hand them to WithFixtures, which attaches fixture metadata. Fixture bytes are returned only by
 * ReadContent.
 */
using PriroTec.Conductor.Persistence;
using Dapper;

namespace PriroTec.Conductor.Probes;

/// <summary>Fixture storage and version queries.</summary>
public sealed class SqliteProbeFixtureStore(IDbConnectionFactory factory)
    : SqliteRepositoryBase(factory), IProbeFixtureStore
{
    /// <summary>
    /// Shared by Latest, Find and List so every query fills the same VersionRow properties; Seq is
    /// the column used for ordering.
    /// </summary>
    private const string VersionColumns = "Seq, Id, ScenarioId, PackageId, CreatedAt";
    /// <summary>
    /// The vf and f aliases tie these columns to the join in WithFixtures, and Content is not among
    /// them.
    /// </summary>
    private const string SummaryColumns =
        "vf.VersionId, f.Id, f.ScenarioId, f.Kind, f.BaselineRef, f.FileName, f.Size, f.CreatedAt";

    public ProbeFixtureSeedResult Seed(string packageId, IReadOnlyList<ProbeScenarioContent> scenarios) =>
        InTransaction((db, tx) =>
        {
            // One round-trip ("O") string is used for every row this call writes; Parse reads it
            // back with RoundtripKind.
            var now = DateTimeOffset.UtcNow.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            // Both counters count only new rows. Execute returns the affected row count, so an
            // ignored duplicate adds 0: two scenarios sharing one fixture Id add 1, then 0.
            int fixtures = 0, versions = 0;
            foreach (var scenario in scenarios)
            {
                // Content may be shared across versions, so INSERT OR IGNORE
                // (a duplicate Id is the same content hash, hence the same row).
                foreach (var fixture in scenario.Fixtures)
                {
                    fixtures += db.Execute(
                        """
                        INSERT OR IGNORE INTO ProbeFixtures (Id, ScenarioId, Kind, BaselineRef, FileName, Size, Content, CreatedAt)
                        VALUES (@Id, @ScenarioId, @Kind, @BaselineRef, @FileName, @Size, @Content, @CreatedAt);
                        """,
                        new
                        {
                            fixture.Id, scenario.ScenarioId, fixture.Kind, fixture.BaselineRef,
                            fixture.FileName, Size = fixture.Content.Length, fixture.Content, CreatedAt = now,
                        }, tx);
                }

                // Versions are immutable: an existing VersionId is never rewritten
                // (a content change mints a new fingerprint = new version).
                int inserted = db.Execute(
                    """
                    INSERT OR IGNORE INTO ProbeScenarioVersions (Id, ScenarioId, PackageId, CreatedAt)
                    VALUES (@Id, @ScenarioId, @PackageId, @CreatedAt);
                    """,
                    new { Id = scenario.VersionId, scenario.ScenarioId, PackageId = packageId, CreatedAt = now }, tx);
                // An existing version keeps its original links, so the links below are written
                // once, when the version is first created; its fixtures were still offered to the
                // INSERT OR IGNORE above.
                if (inserted == 0) continue;
                versions++;
                foreach (var fixture in scenario.Fixtures)
                {
                    // Each link records the fixture's Kind alongside its Id for this version.
                    db.Execute(
                        "INSERT INTO ProbeScenarioVersionFixtures (VersionId, Kind, FixtureId) VALUES (@VersionId, @Kind, @FixtureId);",
                        new { VersionId = scenario.VersionId, fixture.Kind, FixtureId = fixture.Id }, tx);
                }
            }

            // Versions are passed first, then fixtures; both are counts of newly inserted rows.
            return new ProbeFixtureSeedResult(versions, fixtures);
        });

    public ProbeScenarioVersion? Latest(string scenarioId)
    {
        using var db = Open();
        var row = db.QueryFirstOrDefault<VersionRow>(
            $"SELECT {VersionColumns} FROM ProbeScenarioVersions WHERE ScenarioId = @ScenarioId ORDER BY Seq DESC LIMIT 1;",
            new { ScenarioId = scenarioId });
        // The single row is wrapped in a list to reuse the batch join, and Single unwraps the one
        // result.
        return row is null ? null : WithFixtures(db, [row]).Single();
    }

    public ProbeScenarioVersion? Find(string versionId)
    {
        using var db = Open();
        var row = db.QueryFirstOrDefault<VersionRow>(
            $"SELECT {VersionColumns} FROM ProbeScenarioVersions WHERE Id = @Id;",
            new { Id = versionId });
        return row is null ? null : WithFixtures(db, [row]).Single();
    }

    public IReadOnlyList<ProbeScenarioVersion> List(string? scenarioId = null)
    {
        using var db = Open();
        // A null scenarioId makes the IS NULL test true for every row, so all versions are
        // returned, grouped by scenario and then by Seq.
        var rows = db.Query<VersionRow>(
            $"""
            SELECT {VersionColumns} FROM ProbeScenarioVersions
            WHERE @ScenarioId IS NULL OR ScenarioId = @ScenarioId
            ORDER BY ScenarioId, Seq;
            """, new { ScenarioId = scenarioId }).ToList();
        return WithFixtures(db, rows);
    }

    /// <summary>
    /// Bytes are read separately from the metadata query so list/detail never
    /// hydrate image blobs.
    /// </summary>
    public byte[]? ReadContent(string fixtureId)
    {
        using var db = Open();
        return db.QueryFirstOrDefault<byte[]>(
            "SELECT Content FROM ProbeFixtures WHERE Id = @Id;", new { Id = fixtureId });
    }

    private static IReadOnlyList<ProbeScenarioVersion> WithFixtures(
        System.Data.IDbConnection db, IReadOnlyList<VersionRow> rows)
    {
        // Returning early skips a query with an empty IN list when List finds no rows.
        if (rows.Count == 0) return [];
        // Dapper expands the Ids array into one parameter per id. The lookup yields an empty
        // sequence for a version with no links, so that version gets an empty fixture list, and
        // each version's fixtures keep the Kind order.
        var byVersion = db.Query<SummaryRow>(
            $"""
            SELECT {SummaryColumns} FROM ProbeScenarioVersionFixtures vf
            JOIN ProbeFixtures f ON f.Id = vf.FixtureId
            WHERE vf.VersionId IN @Ids
            ORDER BY vf.Kind;
            """, new { Ids = rows.Select(r => r.Id).ToArray() })
            .ToLookup(r => r.VersionId, StringComparer.Ordinal);
        return rows.Select(r => new ProbeScenarioVersion(
            r.Id, r.ScenarioId, r.PackageId, Parse(r.CreatedAt),
            [.. byVersion[r.Id].Select(s => new ProbeFixtureSummary(
                s.Id, s.ScenarioId, s.Kind, s.BaselineRef, s.FileName, s.Size, Parse(s.CreatedAt)))]))
            .ToList();
    }

    /// <summary>
    /// Reads the strings written by Seed, keeping their UTC kind.
    /// </summary>
    private static DateTimeOffset Parse(string value) =>
        DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Dapper maps columns onto these properties by name; CreatedAt stays text until Parse.
    /// </summary>
    private sealed class VersionRow
    {
        public long Seq { get; init; }
        public string Id { get; init; } = "";
        public string ScenarioId { get; init; } = "";
        public string PackageId { get; init; } = "";
        public string CreatedAt { get; init; } = "";
    }

    private sealed class SummaryRow
    {
        public string VersionId { get; init; } = "";
        public string Id { get; init; } = "";
        public string ScenarioId { get; init; } = "";
        public string Kind { get; init; } = "";
        public string BaselineRef { get; init; }
        public string FileName { get; init; } = "";
        public long Size { get; init; }
        public string CreatedAt { get; init; } = "";
    }
}
