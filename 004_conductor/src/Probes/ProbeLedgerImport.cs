/*
 * Imports a probe ledger from another SQLite database file into the managed database. Import
 * checks the requested path and then, holding a lock, copies the file and its WAL into a fresh
 * temp directory and upgrades that copy's schema. ImportCopy then copies the evidence tree next to
 * the source into the output root and rewrites the copy's evidence paths to point at it. Merge
 * attaches the copy as "src" and merges the listed tables in one transaction. File copies are
 * undone if rewriting or merging throws, and the temp directory is always removed.
 */
using System.Data;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Persistence;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;

namespace PriroTec.Conductor.Probes;

// Ice aktarim: kaynak veritabaninin bir kopyasi alinir, yukseltilir ve yonetilen veritabanina aktarilir.
public sealed class ProbeLedgerImportService : SqliteRepositoryBase
{
	/// <summary>
	/// Merge order: ProbeRuns comes first, but the live-run snapshot used for parent checks is
	/// taken before any table is merged.
	/// </summary>
	public static readonly IReadOnlyList<string> Tables = ["ProbeRuns", "ProbeRunSteps", "ProbeRegister", "ProbeCampaigns", "ProbeEnvelopeProfiles"];

	/// <summary>
	/// Schema alias under which the working copy is attached to the live connection during Merge.
	/// </summary>
	private const string SourceSchema = "src";
	/// <summary>
	/// Name of the temp table that holds the live database's run IDs as they were before the merge
	/// started.
	/// </summary>
	private const string LiveRuns = "probe_import_live_runs";
	private readonly ProbeOutputRoot outputRoot;
	private readonly ProbeImportRoots importRoots;
	private readonly ILogger<ProbeLedgerImportService>? logger;
	/// <summary>
	/// Serialises whole imports on this instance; the path checks above it run outside the lock.
	/// </summary>
	private readonly Lock gate = new();

	public ProbeLedgerImportService(IDbConnectionFactory factory, ProbeOutputRoot outputRoot, ProbeImportRoots roots,
		ILogger<ProbeLedgerImportService>? logger = null) : base(factory)
	{
		this.outputRoot = outputRoot;
		importRoots = roots;
		this.logger = logger;
	}

	public ProbeOutcome<ProbeLedgerImportReport> Import(ImportProbeLedgerBody body)
	{
		if (string.IsNullOrWhiteSpace(body.SourcePath))
		{
			return ProbeRejection.Invalid("probe.import.source.required",
				ConductorMessages.Text("probe.import.source.required"));
		}
		// Normalised to an absolute path so the root check and the live-database comparison both
		// see the same form.
		var source = Path.GetFullPath(body.SourcePath.Trim());
		// Kapsam kontrolu acip okunacak dosyadan ONCE yapilir: var olmayan bir ici hedefler isteyen istemciye
		// diskte onu servis edip etmedigimizi soylememeli.
		if (!importRoots.Contains(source))
		{
			return ProbeRejection.Invalid("probe.import.source.outside.root",
				ConductorMessages.Text("probe.import.source.outside.root", ("path", source),
					("roots", importRoots.Describe()), ("setting", ProbeImportRoots.FirstSettingEnvName),
					("file", importRoots.DescribeSettingFile())),
				new { path = source, roots = importRoots.Roots, key = "Conductor:Probes:ImportRoots", file = importRoots.SettingFile });
		}
		if (!File.Exists(source))
		{
			return ProbeRejection.Invalid("probe.import.source.not.found",
				ConductorMessages.Text("probe.import.source.not.found", ("path", source)),
				new { path = source });
		}
		// Importing the live database onto itself is refused before any copy is made.
		if (EvidenceTreeCopy.SamePath(source, Path.GetFullPath(Factory.DatabasePath)))
		{
			return ProbeRejection.Invalid("probe.import.source.is.live",
				ConductorMessages.Text("probe.import.source.is.live", ("path", source)),
				new { path = source });
		}
		// Tek seferde tek ice aktarim: ikinci bir cagri ayni hedef agaca ve ayni veritabanina ayni anda yazmamali.
		lock (gate)
		{
			// Each import gets its own directory ("N" format gives 32 hex digits without hyphens),
			// so concurrent temp copies cannot collide.
			var work = Path.Combine(Path.GetTempPath(), $"conductor-probe-import-{Guid.NewGuid():N}");
			Directory.CreateDirectory(work);
			var copyPath = Path.Combine(work, "conductor.db");
			var copy = new SqliteConnectionFactory(copyPath, 5000);
			try
			{
				// Expected rejections come back as outcomes; exceptions still pass through the
				// finally block so the copy is released and deleted.
				return ImportCopy(source, copy);
			}
			finally
			{
				// Havuzdaki baglantilar kopyayi tuttukca dizin silinemez.
				copy.ClearPool();
				RemoveWorkCopy(work);
			}
		}
	}

	private ProbeOutcome<ProbeLedgerImportReport> ImportCopy(string source, SqliteConnectionFactory copy)
	{
		CopyShared(source, copy.DatabasePath);
		// The WAL is copied too so committed pages not yet checkpointed into the main file are
		// present in the copy; no -shm file is copied.
		if (File.Exists(source + "-wal"))
		{
			CopyShared(source + "-wal", copy.DatabasePath + "-wal");
		}
		// Kopya once kendi surumunden guncel semaya yukseltilir; kopya zincirden yeniyse reddedilir.
		var upgraded = Upgrade(source, copy);
		if (upgraded.Rejection is { } upgradeRejection)
		{
			return upgradeRejection;
		}
		// sourceVersion is the copy's version before upgrading and is reported alongside the
		// current version.
		var (sourceVersion, axis) = upgraded.Value;
		var excluded = axis.Excluded;
		// Evidence files are expected in a "probe-out" directory beside the source database.
		var work = Path.Combine(Path.GetDirectoryName(source)!, "probe-out");
		var files = EvidenceTreeCopy.Run(work, outputRoot.Root, LiveRunIds());
		// Set only after Merge succeeds, so a throw from RewriteEvidence or Merge (such as a
		// schema mismatch) makes the finally block undo the copied files.
		var imported = false;
		try
		{
			var evidence = RewriteEvidence(copy, files);
			var tables = Merge(copy.DatabasePath, excluded);
			imported = true;
			if (excluded.Count > 0)
			{
				logger?.LogWarning("Probe ice almasi {Count} carpisan register grain'ini atladi ({Path}): {Grains}",
					excluded.Count, source, string.Join(" | ", excluded.Select(c => c.Detail)));
			}
			return new ProbeLedgerImportReport(source, sourceVersion, ConductorDbBootstrapper.CurrentVersion, tables, evidence);
		}
		finally
		{
			if (!imported)
			{
				files.Undo();
			}
		}
	}

	// Beklenen ret (kopyanin semasi daha yeni ya da dosya okunamiyor) firlatilmaz, tipli sonuca doner.
	private static ProbeOutcome<(int Version, AxisMigrationReport Axis)> Upgrade(string source, SqliteConnectionFactory copy)
	{
		try
		{
			int sourceVersion;
			using (var connection = copy.Create())
			{
				// Read before Initialize so the report shows the version the source actually had.
				sourceVersion = ConductorDbBootstrapper.ReadVersion(connection);
			}
			var axis = new ConductorDbBootstrapper(copy).Initialize();
			// When the bootstrapper's chain did not apply the grain migration, it runs here and
			// colliding register grains are left out; those end up in axis.Excluded.
			if (!axis.Applied)
			{
				// Zincir grain gocunu uygulamadiysa carpismalar disarida birakilarak burada calistirilir.
				using var settling = copy.Create();
				axis = ProbeRegisterGrainMigration.RunExcludingCollisions(settling);
			}
			return (sourceVersion, axis);
		}
		catch (ConductorDataGuardException e) when (e.Code == "data.schema.newer")
		{
			return ProbeRejection.Invalid("probe.import.source.schema.newer",
				ConductorMessages.Text("probe.import.source.schema.newer",
					("path", source), ("version", ConductorDbBootstrapper.CurrentVersion)), new { path = source });
		}
		catch (SqliteException e)
		{
			return ProbeRejection.Invalid("probe.import.source.unreadable",
				ConductorMessages.Text("probe.import.source.unreadable", ("path", source), ("error", e.Message)),
				new { path = source });
		}
	}

	// Kopyadaki kanit yollari yeni agaca gore yeniden yazilir; cozulemeyenler raporlanir.
	private static ProbeEvidenceReport RewriteEvidence(SqliteConnectionFactory copy, EvidenceTreeCopy files)
	{
		var unresolved = new List<ProbeUnresolvedEvidence>();
		var rewritten = 0;
		using (var connection = copy.Create())
		using (var tx = connection.BeginTransaction())
		{
			// Rows are materialised with ToList before any UPDATE runs, so updates do not
			// interleave with an open reader on the same table.
			foreach (var row in connection.Query<RunEvidenceRow>(
				"SELECT Id, EvidencePaths FROM ProbeRuns WHERE EvidencePaths IS NOT NULL ORDER BY Id;", transaction: tx).ToList())
			{
				// Invalid JSON or JSON that is not an object is left unchanged and is not reported
				// as unresolved.
				var document = ParseObject(row.EvidencePaths!);
				if (document is null) continue;
				var key = new Dictionary<string, object?> { ["Id"] = row.Id };
				var changes = new List<(string Path, string Target)>();
				foreach (var (path, node) in document)
				{
					// Only string entries are considered; nested objects, arrays and numbers are
					// skipped.
					if (node is not JsonValue value || !value.TryGetValue<string>(out var recorded)) continue;
					if (Resolve(files, "ProbeRuns", key, "EvidencePaths." + path, recorded, unresolved) is { } target)
					{
						changes.Add((path, target));
					}
				}
				if (changes.Count == 0) continue;
				// Changes are collected first and written after the loop so the object is not
				// modified while it is being enumerated.
				foreach (var (path, target) in changes) document[path] = target;
				connection.Execute("UPDATE ProbeRuns SET EvidencePaths = @Json WHERE Id = @Id;",
					new { Json = document.ToJsonString(), row.Id }, tx);
				// Counts paths, not rows: a run with three rewritten entries adds 3.
				rewritten += changes.Count;
			}
			foreach (var row in connection.Query<RegisterEvidenceRow>(
				"SELECT ModelKey, Axis, Topology, Reasoning, EvidenceRef FROM ProbeRegister WHERE EvidenceRef IS NOT NULL ORDER BY ModelKey, Axis, Topology, Reasoning;",
				transaction: tx).ToList())
			{
				var key = new Dictionary<string, object?>
				{
					["ModelKey"] = row.ModelKey,
					["Axis"] = row.Axis,
					["Topology"] = row.Topology,
					["Reasoning"] = row.Reasoning
				};
				// Resolve returns null both for unresolved references (already recorded) and for
				// targets equal to the stored value, so only real changes are written.
				if (Resolve(files, "ProbeRegister", key, "EvidenceRef", row.EvidenceRef, unresolved) is not { } target) continue;
				connection.Execute(
					"UPDATE ProbeRegister SET EvidenceRef = @Target WHERE ModelKey = @ModelKey AND Axis = @Axis AND Topology = @Topology AND Reasoning = @Reasoning;",
					new { Target = target, row.ModelKey, row.Axis, row.Topology, row.Reasoning }, tx);
				rewritten++;
			}
			foreach (var row in connection.Query<EnvelopeEvidenceRow>(
				"SELECT ModelKey, Arm, EvidenceRef FROM ProbeEnvelopeProfiles WHERE EvidenceRef IS NOT NULL ORDER BY ModelKey, Arm;",
				transaction: tx).ToList())
			{
				var key = new Dictionary<string, object?> { ["ModelKey"] = row.ModelKey, ["Arm"] = row.Arm };
				if (Resolve(files, "ProbeEnvelopeProfiles", key, "EvidenceRef", row.EvidenceRef, unresolved) is not { } target) continue;
				connection.Execute(
					"UPDATE ProbeEnvelopeProfiles SET EvidenceRef = @Target WHERE ModelKey = @ModelKey AND Arm = @Arm;",
					new { Target = target, row.ModelKey, row.Arm }, tx);
				rewritten++;
			}
			// All three tables' rewrites commit together; an exception before this point leaves
			// the copy unchanged.
			tx.Commit();
			return new ProbeEvidenceReport(files.SourceRoot, files.TargetRoot, files.Copied, files.Present, files.Conflicts,
				files.ParentConflicts, rewritten, unresolved);
		}
	}

	private List<string> LiveRunIds()
	{
		using var conn = Open();
		// Read from the live database, not the copy.
		return conn.Query<string>("SELECT Id FROM ProbeRuns;").ToList();
	}

	private static JsonObject? ParseObject(string json)
	{
		try
		{
			return JsonNode.Parse(json) as JsonObject;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// Returns a new target only when it differs ordinally from the recorded value; e.g. "a/b.json"
	/// resolving to "a/b.json" yields null and no UPDATE.
	/// </summary>
	private static string? Resolve(EvidenceTreeCopy files, string table, IReadOnlyDictionary<string, object?> key,
		string field, string? value, List<ProbeUnresolvedEvidence> unresolved)
	{
		var resolution = files.Resolve(value);
		if (resolution.Reason is { } reason)
		{
			// The row key, field and original value are kept so the report can point at the exact
			// reference.
			unresolved.Add(new ProbeUnresolvedEvidence(table, key, field, value, reason));
			return null;
		}
		return resolution.Target is { } target && !string.Equals(target, value, StringComparison.Ordinal) ? target : null;
	}

	private IReadOnlyList<ProbeLedgerTableReport> Merge(string copyPath, IReadOnlyList<AxisCollision> excluded)
	{
		using var conn = Open();
		// The path is bound as a parameter; only the fixed alias is concatenated.
		conn.Execute("ATTACH DATABASE @Path AS " + SourceSchema + ";", new { Path = copyPath });
		try
		{
			using var tx = conn.BeginTransaction();
			// The snapshot is taken before ProbeRuns is merged, so runs inserted by this import do
			// not count as live for the child tables.
			conn.Execute("DROP TABLE IF EXISTS temp." + LiveRuns + "; CREATE TEMP TABLE " + LiveRuns + " AS SELECT Id FROM main.ProbeRuns;", transaction: tx);
			// Excluded grain collisions are attached only to the ProbeRegister report; other
			// tables get an empty list.
			var report = Tables.Select(table => MergeTable(conn, tx, table, table == "ProbeRegister" ? excluded : Array.Empty<AxisCollision>())).ToList();
			conn.Execute("DROP TABLE temp." + LiveRuns + ";", transaction: tx);
			tx.Commit();
			return report;
		}
		finally
		{
			// Runs after the transaction has been disposed at the end of the try block (rolled
			// back if not committed), so the copy is never left attached.
			conn.Execute("DETACH DATABASE " + SourceSchema + ";");
		}
	}

	/// <summary>
	/// Per-table SQL predicates that are true when source row s refers to a run in the live
	/// snapshot; tables without an entry have no parent check.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, string> ParentRunLinks = new Dictionary<string, string>
	{
		["ProbeRunSteps"] = "s.\"RunId\" IN (SELECT Id FROM temp." + LiveRuns + ")",
		["ProbeEnvelopeProfiles"] = "s.\"MeasuredByRunId\" IN (SELECT Id FROM temp." + LiveRuns + ")",
		// Steps gecerli bir JSON degilse bos liste sayilir.
		["ProbeCampaigns"] = "EXISTS (SELECT 1 FROM json_each(CASE WHEN json_valid(s.\"Steps\") THEN s.\"Steps\" ELSE '[]' END) j WHERE json_type(j.value) = 'object' AND COALESCE(json_extract(j.value, '$.runId'), json_extract(j.value, '$.RunId')) IN (SELECT Id FROM temp." + LiveRuns + "))"
	};

	/// <summary>
	/// Returns the merge result for one table without changing existing live rows: conflicting rows
	/// are reported, not overwritten.
	/// </summary>
	private static ProbeLedgerTableReport MergeTable(IDbConnection conn, IDbTransaction tx, string table, IReadOnlyList<AxisCollision> axisCollisions)
	{
		var localColumns = TableColumns(conn, tx, "main", table);
		var sourceColumns = TableColumns(conn, tx, SourceSchema, table);
		var columns = localColumns.Select(c => c.Name).ToList();
		// Anahtar ana semadan alinir; sutun kumeleri farkliysa aktarim reddedilir.
		var keyColumns = localColumns.Where(c => c.Pk > 0).OrderBy(c => c.Pk).Select(c => c.Name).ToList();
		// A table without a primary key, or whose column names differ (case-insensitively) from
		// the copy's, aborts the whole merge by throwing, which rolls back the transaction.
		if (keyColumns.Count == 0 || !columns.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(sourceColumns.Select(c => c.Name)))
		{
			throw ProbeRejection.Conflict("probe.import.schema.mismatch",
				ConductorMessages.Text("probe.import.schema.mismatch", ("table", table)),
				new { table }).ToException();
		}
		// For key (ModelKey, Arm) this yields l."ModelKey" = s."ModelKey" AND l."Arm" = s."Arm".
		var key = string.Join(" AND ", keyColumns.Select(k => "l." + Q(k) + " = s." + Q(k)));
		// Satir, tum sutunlari NULL dahil esitse ozdes sayilir.
		var same = string.Join(" AND ", columns.Select(c => "l." + Q(c) + " IS s." + Q(c)));
		var columnList = string.Join(", ", columns.Select(Q));
		var selectList = string.Join(", ", keyColumns.Select(k => "s." + Q(k)));
		var payloadList = string.Join(", ", columns.Select(c => "s." + Q(c)));
		var from = SourceSchema + "." + Q(table) + " s JOIN main." + Q(table) + " l ON " + key;
		var absent = "NOT EXISTS (SELECT 1 FROM main." + Q(table) + " l WHERE " + key + ")";
		// COALESCE turns a NULL predicate (e.g. NULL RunId) into 0; tables without a link use 0,
		// so none of their rows are withheld.
		var parentGuard = ParentRunLinks.TryGetValue(table, out var parent) ? "COALESCE((" + parent + "), 0)" : "0";
		// Rows with the same key but different content; the live row is kept.
		var conflicts = Keys(conn, tx, $"SELECT {selectList} FROM {from} WHERE NOT ({same}) ORDER BY {selectList};");
		// Absent rows whose parent run already existed in the live database are withheld from
		// insertion and listed here.
		var orphans = Keys(conn, tx, $"SELECT {selectList} FROM {SourceSchema}.{Q(table)} s WHERE {absent} AND {parentGuard} ORDER BY {selectList};");
		var identical = conn.ExecuteScalar<int>($"SELECT COUNT(*) FROM {from} WHERE {same};", transaction: tx);
		// Inserts exactly the absent rows not withheld above, so inserted and withheld rows
		// together cover every absent row.
		var inserted = conn.Execute($"INSERT INTO main.{Q(table)} ({columnList}) SELECT {payloadList} " +
			$"FROM {SourceSchema}.{Q(table)} s WHERE {absent} AND NOT {parentGuard};", transaction: tx);
		return new ProbeLedgerTableReport(table, inserted, identical, conflicts.Count, conflicts, orphans.Count, orphans,
			axisCollisions.Sum(c => c.Sources.Count), axisCollisions);
	}

	/// <summary>
	/// Each dynamic Dapper row is copied into a plain dictionary keyed by column name.
	/// </summary>
	private static List<IReadOnlyDictionary<string, object?>> Keys(IDbConnection conn, IDbTransaction tx, string sql) =>
		conn.Query(sql, transaction: tx)
			.Select(row => (IReadOnlyDictionary<string, object?>)((IDictionary<string, object?>)row!).ToDictionary(p => p.Key, p => p.Value)).ToList();

	private sealed class TableColumn
	{
		public string Name { get; init; } = "";
		public long Pk { get; init; }
	}

	private static List<TableColumn> TableColumns(IDbConnection conn, IDbTransaction tx, string schema, string table) =>
		conn.Query<TableColumn>("SELECT name AS Name, pk AS Pk FROM pragma_table_info(@Table, @Schema);",
			new { Table = table, Schema = schema }, tx).ToList();

	// Tanimlayicilar tirnaklanir; icindeki cift tirnaklar ikilenir.
	private static string Q(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

	// Kaynak baska bir surec tarafindan acik olsa da paylasimli okunur; hedef yeni olusturulur.
	private static void CopyShared(string from, string to)
	{
		using var reader = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		// CreateNew throws if the target exists; the temp directory is new, so this only happens
		// if the same target is written twice.
		using var writer = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None);
		reader.CopyTo(writer);
	}

	// Gecici kopyanin silinememesi ice aktarimi bozmaz; yalnizca uyari yazilir.
	private void RemoveWorkCopy(string work)
	{
		try
		{
			// Recursive delete removes the copy and its WAL together.
			Directory.Delete(work, true);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			logger?.LogWarning(e, "Probe ice almasinin gecici kopyasi silinemedi: {Path}", work);
		}
	}

	/// <summary>
	/// Dapper maps these rows by column name.
	/// </summary>
	private sealed class RunEvidenceRow
	{
		public string Id { get; init; } = "";
		public string? EvidencePaths { get; init; }
	}

	private sealed class RegisterEvidenceRow
	{
		public string ModelKey { get; init; } = "";
		public string Axis { get; init; } = "";
		public string Topology { get; init; } = "";
		public string Reasoning { get; init; } = "";
		public string? EvidenceRef { get; init; }
	}

	private sealed class EnvelopeEvidenceRow
	{
		public string ModelKey { get; init; } = "";
		public string Arm { get; init; } = "";
		public string? EvidenceRef { get; init; }
	}
}
