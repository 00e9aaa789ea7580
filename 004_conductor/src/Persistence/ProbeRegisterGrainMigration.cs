/*
 * Moves ProbeRegister rows and ProbeRuns JSON onto canonical axis and topology ids inside one
 * SQLite transaction. Each register row is read into a RegisterRow that works out its target axis
 * and topology. Rows are then grouped to find collisions, which are several source pairs that
 * would land on the same model, target and reasoning. Run refuses to write anything while such
 * collisions exist. RunExcludingCollisions first deletes the colliding rows, then calls Run. Run
 * rewrites the rows that need a move, then rewrites axis literals in ProbeRuns, and commits both
 * together.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Persistence;

/// <summary>ProbeRegister + ProbeRuns üzerindeki kanonik grain göçü.</summary>
public static class ProbeRegisterGrainMigration
{
    /// <summary>
    /// Serialization options for writing rewritten JSON nodes back to text.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record RegisterRow(
        string ModelKey,
        string Axis,
        string Topology,
        string Reasoning)
    {
        /// <summary>
        /// Computed once, from the constructor's Topology value. A `with` copy keeps it.
        /// </summary>
        public string TargetTopology { get; } = TopologyTarget(Topology);

        /// <summary>
        /// Stays empty unless the row is built through Create. A row built directly would therefore
        /// always report NeedsMove.
        /// </summary>
        public string Target { get; private init; } = "";

        public static RegisterRow Create(string modelKey, string axis, string topology, string reasoning)
        {
            var row = new RegisterRow(modelKey, axis, topology, reasoning);
            var canonical = MeasurementAxisIds.Normalize(axis);
            // The review relabel depends on the target topology, so it runs after topology
            // normalization. Example: "kabiliyet/review" with a topology that normalizes to
            // anything other than "cli-curate" targets "tavan/review".
            return row with { Target = ReviewRelabelTarget(canonical, row.TargetTopology) };
        }

        /// <summary>
        /// Uses ordinal comparison, so a row that differs from its target only in letter case still
        /// counts as needing a move.
        /// </summary>
        public bool NeedsMove =>
            !string.Equals(Axis, Target, StringComparison.Ordinal) ||
            !string.Equals(Topology, TargetTopology, StringComparison.Ordinal);
    }

    public static AxisMigrationReport Run(IDbConnection conn)
    {
        var rows = ReadRegisterRows(conn);
        // Collisions are checked across all rows, including rows that need no move. An unchanged
        // row can collide with a moved row that lands on its key.
        var collisions = ScanCollisions(rows);
        if (collisions.Count > 0)
        {
            // Nothing is written. Both counts stay zero and only the collisions are reported.
            return new AxisMigrationReport(0, 0, collisions);
        }

        var moves = rows.Where(r => r.NeedsMove).ToList();
        // The register updates and the ProbeRuns rewrite share this transaction. Either both are
        // committed or neither is.
        using var tx = conn.BeginTransaction();
        foreach (var row in moves)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The WHERE clause matches on all four old column values. Every row that has exactly
            // that tuple is moved.
            cmd.CommandText = """
                UPDATE ProbeRegister SET Axis = @target, Topology = @targetTopology
                WHERE ModelKey = @model AND Axis = @axis AND Topology = @topology AND Reasoning = @reasoning;
                """;
            Bind(cmd, "@target", row.Target);
            Bind(cmd, "@targetTopology", row.TargetTopology);
            Bind(cmd, "@model", row.ModelKey);
            Bind(cmd, "@axis", row.Axis);
            Bind(cmd, "@topology", row.Topology);
            Bind(cmd, "@reasoning", row.Reasoning);
            cmd.ExecuteNonQuery();
        }

        // Uses the same transaction. The commit below happens only after both steps succeed.
        var runsConverted = MigrateRuns(conn, tx);
        tx.Commit();
        return new AxisMigrationReport(moves.Count, runsConverted, Array.Empty<AxisCollision>());
    }

    /// <summary>Çarpışan grain'ler (aynı model+hedef kanonik grain+reasoning'e düşen satırlar) silinip göç
    /// geri kalan satırlarla koşturulur. Atılanlar raporlanır; temizlik sonrası hâlâ çarpışma varsa hata.</summary>
    public static AxisMigrationReport RunExcludingCollisions(IDbConnection conn)
    {
        var collidingGroups = CollisionGroups(ReadRegisterRows(conn));
        if (collidingGroups.Count > 0)
        {
            // The deletions are committed in their own transaction. They stay in place even if the
            // following Run finds collisions and throws.
            using var tx = conn.BeginTransaction();
            foreach (var row in collidingGroups.SelectMany(g => g.Rows))
            {
                using var del = conn.CreateCommand();
                del.Transaction = tx;
                del.CommandText = """
                    DELETE FROM ProbeRegister
                    WHERE ModelKey = @model AND Axis = @axis AND Topology = @topology AND Reasoning = @reasoning;
                    """;
                Bind(del, "@model", row.ModelKey);
                Bind(del, "@axis", row.Axis);
                Bind(del, "@topology", row.Topology);
                Bind(del, "@reasoning", row.Reasoning);
                del.ExecuteNonQuery();
            }

            tx.Commit();
        }

        // Run reads the register again, so it sees the table without the deleted rows.
        var report = Run(conn);
        // If Run still reports collisions, its collision details are joined with " | " into the
        // exception message.
        if (!report.Applied)
        {
            throw new InvalidOperationException(
                $"Carpisan grain'ler cikarildiktan sonra goc hala carpisma buldu: " +
                $"{string.Join(" | ", report.Collisions.Select(c => c.Detail))}");
        }

        // Excluded comes from the groups found before deletion. The rest of the report comes from
        // Run.
        return report with { Excluded = collidingGroups.Select(g => g.Collision).ToList() };
    }

    /// <summary>Topoloji literali → kanonik topoloji eşlemesi.</summary>
    internal static string TopologyTarget(string topology) => ProbeTopologies.Normalize(topology);

    /// <summary><c>kabiliyet/review</c> + topology≠cli-curate → <c>tavan/review</c>.</summary>
    private static string ReviewRelabelTarget(string canonicalAxis, string topology) =>
        canonicalAxis == "kabiliyet/review" && !string.Equals(topology, "cli-curate", StringComparison.Ordinal)
            ? "tavan/review"
            : canonicalAxis;

    private static List<RegisterRow> ReadRegisterRows(IDbConnection conn)
    {
        var result = new List<RegisterRow>();
        // A missing table is treated as empty, so Run then finds nothing to move or to collide.
        if (!TableExists(conn, "ProbeRegister"))
        {
            return result;
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT ModelKey, Axis, Topology, Reasoning FROM ProbeRegister;";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result.Add(RegisterRow.Create(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3)));
        }

        return result;
    }

    private static List<AxisCollision> ScanCollisions(List<RegisterRow> rows) =>
        CollisionGroups(rows).Select(g => g.Collision).ToList();

    /// <summary>
    /// Groups rows by their destination key. A group counts as a collision only when it holds more
    /// than one distinct (Axis, Topology) source pair. Exact duplicate rows alone do not collide.
    /// Example: "kabiliyet/review" and "tavan/review" for one model and reasoning, both under a
    /// non-cli-curate topology, both target "tavan/review" and collide.
    /// </summary>
    private static List<(AxisCollision Collision, List<RegisterRow> Rows)> CollisionGroups(List<RegisterRow> rows) =>
        rows
            .GroupBy(r => (r.ModelKey, Target: r.Target, r.TargetTopology, r.Reasoning))
            .Where(g => g.Select(r => (r.Axis, r.Topology)).Distinct().Count() > 1)
            .OrderBy(g => g.Key.ModelKey, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Reasoning, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Target, StringComparer.Ordinal)
            .ThenBy(g => g.Key.TargetTopology, StringComparer.Ordinal)
            .Select(g =>
            {
                // Sources are distinct "Axis@Topology" strings in ordinal order. The target is
                // written as "Target@TargetTopology". Together with the group ordering, this keeps
                // the report stable from run to run.
                var collision = new AxisCollision(
                    g.Key.ModelKey,
                    g.Key.Reasoning,
                    g.Select(r => r.Axis + "@" + r.Topology).Distinct(StringComparer.Ordinal)
                        .Order(StringComparer.Ordinal).ToList(),
                    g.Key.Target + "@" + g.Key.TargetTopology);
                return (collision, rows: g.ToList());
            })
            .ToList();

    /// <summary>ProbeRuns.Axes (JSON dizisi) + AxisResults (axisId alanı) + EvidencePaths (axis-id-anahtarlı
    /// sözlük) içindeki axis literalleri kanonik grain id'sine çevrilir.</summary>
    private static int MigrateRuns(IDbConnection conn, IDbTransaction tx)
    {
        // Like the register read, a missing ProbeRuns table is skipped, and zero runs are
        // reported.
        if (!TableExists(conn, "ProbeRuns"))
        {
            return 0;
        }

        // All rewrites are gathered first, so the reader is disposed before any UPDATE runs on the
        // connection.
        var updates = new List<(string Id, string? Axes, string? Results, string? Evidence)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT Id, Axes, AxisResults, EvidencePaths FROM ProbeRuns;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetString(0);
                var axes = reader.IsDBNull(1) ? null : reader.GetString(1);
                var results = reader.IsDBNull(2) ? null : reader.GetString(2);
                var evidence = reader.IsDBNull(3) ? null : reader.GetString(3);
                var newAxes = ConvertStringArray(axes);
                var newResults = ConvertAxisResults(results);
                var newEvidence = ConvertEvidencePaths(evidence);
                if (newAxes is not null || newResults is not null || newEvidence is not null)
                {
                    // A converter returns null when it changes nothing. In that case the column
                    // keeps its original text, and unchanged columns are written back as they
                    // were.
                    updates.Add((id, newAxes ?? axes, newResults ?? results, newEvidence ?? evidence));
                }
            }
        }

        foreach (var update in updates)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE ProbeRuns SET Axes = @axes, AxisResults = @results, EvidencePaths = @evidence WHERE Id = @id;";
            Bind(cmd, "@axes", update.Axes);
            Bind(cmd, "@results", update.Results);
            Bind(cmd, "@evidence", update.Evidence);
            Bind(cmd, "@id", update.Id);
            cmd.ExecuteNonQuery();
        }

        // The count is the number of runs rewritten, not the number of literals changed.
        return updates.Count;
    }

    /// <summary>
    /// Normalizes each string element in place. Null elements are skipped. The method returns null
    /// when the text is blank, not valid JSON, not an array, or unchanged.
    /// </summary>
    private static string? ConvertStringArray(string? json)
    {
        if (Parse(json) is not JsonArray array)
        {
            return null;
        }

        var changed = false;
        for (var i = 0; i < array.Count; i++)
        {
            var raw = array[i]?.GetValue<string>();
            if (raw is null)
            {
                continue;
            }

            var normalized = MeasurementAxisIds.Normalize(raw);
            if (!string.Equals(raw, normalized, StringComparison.Ordinal))
            {
                array[i] = normalized;
                changed = true;
            }
        }

        return changed ? array.ToJsonString(Json) : null;
    }

    private static string? ConvertAxisResults(string? json)
    {
        if (Parse(json) is not JsonArray array)
        {
            return null;
        }

        var changed = false;
        foreach (var node in array)
        {
            if (node is not JsonObject obj)
            {
                continue;
            }

            // Finds the axisId property regardless of letter case, and keeps the property's
            // existing spelling when writing the new value.
            var axisKey = obj.Select(p => p.Key)
                .FirstOrDefault(k => string.Equals(k, "axisId", StringComparison.OrdinalIgnoreCase));
            if (axisKey is null)
            {
                continue;
            }

            var raw = obj[axisKey]?.GetValue<string>();
            if (raw is null)
            {
                continue;
            }

            var normalized = MeasurementAxisIds.Normalize(raw);
            if (!string.Equals(raw, normalized, StringComparison.Ordinal))
            {
                obj[axisKey] = normalized;
                changed = true;
            }
        }

        return changed ? array.ToJsonString(Json) : null;
    }

    private static string? ConvertEvidencePaths(string? json)
    {
        if (Parse(json) is not JsonObject obj)
        {
            return null;
        }

        // Remaps are collected first so the object is not modified while it is being enumerated.
        var remaps = new List<(string Legacy, string Canonical)>();
        foreach (var (key, _) in obj)
        {
            var normalized = MeasurementAxisIds.Normalize(key);
            if (!string.Equals(key, normalized, StringComparison.Ordinal))
            {
                remaps.Add((key, normalized));
            }
        }

        if (remaps.Count == 0)
        {
            return null;
        }

        // The key space is the canonical names of remapped keys plus all keys that were not
        // remapped. Example: "old" normalizing to "new" next to an existing "new" gives two
        // entries of "new".
        var keySpace = remaps.Select(m => m.Canonical)
            .Concat(obj.Select(p => p.Key).Except(remaps.Select(m => m.Legacy), StringComparer.Ordinal))
            .ToList();
        // Any clash, even one that differs only in letter case, leaves the whole object
        // unconverted (null) rather than overwriting evidence.
        if (keySpace.Count != keySpace.Distinct(StringComparer.OrdinalIgnoreCase).Count())
        {
            return null;
        }

        foreach (var (legacy, canonical) in remaps)
        {
            // The value is cloned because a node still attached to this object cannot be assigned
            // under another key. Re-adding it places the canonical key after the existing keys.
            var value = obj[legacy]?.DeepClone();
            obj.Remove(legacy);
            obj[canonical] = value;
        }

        return obj.ToJsonString(Json);
    }

    /// <summary>
    /// Blank or malformed JSON yields null, so every converter leaves such columns untouched.
    /// </summary>
    private static JsonNode? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void Bind(IDbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        // A null value becomes DBNull so the provider writes SQL NULL.
        p.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(p);
    }

    private static bool TableExists(IDbConnection conn, string table)
    {
        using var cmd = conn.CreateCommand();
        // This queries the SQLite catalog. ExecuteScalar returns null when no table has that name.
        cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=@name;";
        Bind(cmd, "@name", table);
        return cmd.ExecuteScalar() is not null;
    }
}
