using System.Text.Json;
using System.Text.Json.Serialization;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration;

namespace PriroTec.Conductor.Probes;

/// <summary>
/// Arşivlenmiş sonuç satırlarını JSON dosyasından register'a işler. Yayınlanmış satırı düşürecek, izi kaybettirecek
/// ya da daha yeni orchestrator satırının üzerine yazacak satırlar atlanır.
/// </summary>
public sealed class ProbeRegisterBackfillImporter(IProbeRegisterStore store)
{
    /// <summary>Aynı eksen, topoloji ve reasoning: aynı ölçüm grain'i.</summary>
    private static bool SameGrain(ProbeRegisterCell a, ProbeRegisterCell b)
        => MeasurementAxisIds.SameAxis(a.Axis, b.Axis) &&
           string.Equals(a.Topology, b.Topology, StringComparison.Ordinal) &&
           string.Equals(a.Reasoning, b.Reasoning, StringComparison.Ordinal);

    // Koşulamamış (KOSULAMADI), koşulmamış (KOSULMADI) ya da sınıfsız satır bilgi taşımaz.
    private static bool CarriesInformation(string? resultClass) => resultClass is not (null or "KOSULAMADI" or "KOSULMADI");

    internal static bool WouldDemotePublished(ProbeRegisterCell existing, ProbeRegisterCell incoming)
        => RolePinDeriver.Published(existing) &&
           (incoming.SetCount ?? 0) < (existing.SetCount ?? 0);

    internal static bool WouldLoseTrace(ProbeRegisterCell existing, ProbeRegisterCell incoming)
        => CarriesInformation(existing.ResultClass) &&
           RolePinDeriver.Traceable(existing) && !RolePinDeriver.Traceable(incoming);

    private static bool IsNewer(ProbeRegisterCell incoming, ProbeRegisterCell existing)
        => incoming.UpdatedAt > existing.UpdatedAt;

    private static string TargetAxis(ProbeRegisterCell? existing, ProbeRegisterCell incoming)
    {
        if (existing is null || MeasurementAxisIds.IsCanonical(existing.Axis))
        {
            return MeasurementAxisIds.Normalize(incoming.Axis);
        }

        return existing.Axis;
    }

    public BackfillReport Import(IReadOnlyList<ProbeRegisterCell> cells, string source = "backfill")
        => store.Atomically(() => ImportAll(cells, source));

    internal static string? TopologyViolation(ProbeRegisterCell cell)
    {
        var required = ProbeConfiguration.RequiredTopology(cell.Axis);
        return required is not null && !string.Equals(cell.Topology, required, StringComparison.Ordinal)
            ? ConductorMessages.Text(
                "probe.register.topology.invalid",
                ("model", cell.ModelKey),
                ("axis", cell.Axis),
                ("topology", cell.Topology),
                ("required", required))
            : null;
    }

    private BackfillReport ImportAll(IReadOnlyList<ProbeRegisterCell> cells, string source)
    {
        var topologyViolation = cells.Select(TopologyViolation).FirstOrDefault(v => v is not null);
        if (topologyViolation is not null)
        {
            throw ConductorException.Rejected("probe.register.topology.invalid", topologyViolation);
        }

        var imported = 0;
        var skipped = 0;
        var refusedTraceless = 0;
        var refusedDemotion = 0;
        // Her model bir kez okunur; işlem boyunca indeks güncel tutulur.
        var existingByModel = store.ByModels(cells.Select(c => c.ModelKey).ToList()).GroupBy(c => c.ModelKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        foreach (var cell in cells)
        {
            var existingList = existingByModel.TryGetValue(cell.ModelKey, out var l) ? l : existingByModel[cell.ModelKey] = [];
            var existing = existingList.FirstOrDefault(c => SameGrain(c, cell));
            if (existing is not null && WouldDemotePublished(existing, cell))
            {
                refusedDemotion++;
                continue;
            }
            if (existing is not null && WouldLoseTrace(existing, cell))
            {
                refusedTraceless++;
                continue;
            }
            if (existing is not null && string.Equals(existing.Source, "orchestrator", StringComparison.Ordinal) &&
                CarriesInformation(existing.ResultClass) && !IsNewer(cell, existing))
            {
                skipped++;
                continue;
            }
            var enriched = cell with
            {
                Source = source,
                Axis = TargetAxis(existing, cell),
            };
            store.Upsert(enriched);
            if (existing is not null)
            {
                existingList.Remove(existing);
            }

            existingList.Add(enriched);
            imported++;
        }

        return new BackfillReport(imported, skipped, refusedTraceless, refusedDemotion);
    }

    public BackfillReport ImportFromJsonFile(string path)
        => File.Exists(path)
            ? ImportFromJson(File.ReadAllText(path))
            : throw new FileNotFoundException("backfill dosyasi bulunamadi", path);

    public BackfillReport ImportFromJson(string json)
    {
        var file = JsonSerializer.Deserialize<BackfillFile>(json, Json) ??
                   throw new InvalidOperationException("backfill JSON parse edilemedi");
        var at = file.ImportedAt ?? DateTimeOffset.UtcNow;
        var cells = file.Cells.Select(c =>
        {
            string topology = string.IsNullOrWhiteSpace(c.Topology) ? "unknown" : c.Topology.Trim();
            string reasoning = string.IsNullOrWhiteSpace(c.Reasoning) ? "unknown" : c.Reasoning.Trim();
            string? configHash = string.IsNullOrWhiteSpace(c.DiskConfigHash) ? null : c.DiskConfigHash.Trim();
            return new ProbeRegisterCell(
                c.ModelKey, c.Axis, topology, reasoning, c.ResultClass, c.ScoreText,
                c.EvidenceRef, c.KorNoktaKatkisi, Source: "backfill", DiskConfigHash: configHash,
                UpdatedAt: c.UpdatedAt ?? at, SetCount: c.SetCount,
                SourceRunSets: string.IsNullOrWhiteSpace(c.SourceRunSets) ? null : c.SourceRunSets.Trim(), Detail: string.IsNullOrWhiteSpace(c.Detail) ? null : c.Detail.Trim())
                .WithNotes(
                    score: c.ScoreNote is { } sn ? CodedNoteJson.Read(sn) : null,
                    detail: c.DetailNote is { } dn ? CodedNoteJson.Read(dn) : null);
        }).ToList();

        return Import(cells, source: "backfill");
    }

    // probe-suite *-derive ciktisi: snake_case "rows" satirlari.
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private sealed class BackfillFile
    {
        public DateTimeOffset? ImportedAt
        {
            get;
            init;
        }

        [JsonPropertyName("rows")]
        public List<BackfillCell> Cells
        {
            get;
            init;
        } = [];
    }

    private sealed class BackfillCell
    {
        public string ModelKey { get; init; } = "";

        public string Axis { get; init; } = "";

        public string? Topology
        {
            get;
            init;
        }

        public string? Reasoning
        {
            get;
            init;
        }

        public string? ResultClass
        {
            get;
            init;
        }

        public string? ScoreText
        {
            get;
            init;
        }

        public string? EvidenceRef
        {
            get;
            init;
        }

        public string? KorNoktaKatkisi
        {
            get;
            init;
        }

        public string? DiskConfigHash
        {
            get;
            init;
        }

        public int? SetCount
        {
            get;
            init;
        }

        [JsonPropertyName("key_sets")]
        public string? SourceRunSets
        {
            get;
            init;
        }

        public string? Detail
        {
            get;
            init;
        }

        [JsonPropertyName("evidence_at")]
        public DateTimeOffset? UpdatedAt
        {
            get;
            init;
        }

        public JsonElement? ScoreNote
        {
            get;
            init;
        }

        public JsonElement? DetailNote
        {
            get;
            init;
        }
    }
}

public sealed record BackfillReport(int Imported, int Skipped, int RefusedTraceless, int RefusedDemotion = 0);
