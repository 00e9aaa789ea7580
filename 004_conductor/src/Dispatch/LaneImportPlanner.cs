namespace PriroTec.Conductor.Dispatch;

using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Errors;

/// <summary>
/// The eski rol haritasi (<c>Conductor:Lanes:{Lane}:{Role|Target}</c>, <c>Conductor:RoleMap</c>)
/// to the yuva defteri migration. The planner is pure: it compares and CLASSIFIES, it never
/// writes. Four dispositions only (plan sec.2):
/// <list type="bullet">
/// <item><description><b>write</b> -- the slot is EMPTY in the ledger, the value is imported verbatim.</description></item>
/// <item><description><b>identity-noop</b> -- a role equal to the lane name. An unrecorded lane is
/// already resolved to that role, so it is NOT written. Writing it would turn
/// source="identity" into "lane-map" and wash out the distinction between "the record says that"
/// and "there is no record".</description></item>
/// <item><description><b>same</b> -- the ledger already holds the SAME value, nothing to write.</description></item>
/// <item><description><b>conflict</b> -- the ledger holds a DIFFERENT value. Operator input says
/// which one is right; the ledger value is never overwritten.</description></item>
/// </list>
/// The project axis is ASKED, never inferred (plan sec.3.4): the old role map was GLOBAL and had
/// no project dimension. No <c>?project=</c> AND a ledger that does not hold exactly one project
/// throws "lane.import.project.required"; the known project slugs are written next to the error code.
/// What has to be avoided is duplicating one value across every project.
/// </summary>
public static class LaneImportPlanner
{
    /// <summary>
    /// Which project the ledger is being filled for. When <paramref name="requested"/> is empty and
    /// the ledger has exactly one project, that project is used and disclosed as such; zero or two
    /// or more projects with no request throws "lane.import.project.required" (never guessed).
    /// </summary>
    public static LaneImportTarget ResolveProject(string? requested, LanesConfig existing)
    {
        var given = (requested ?? string.Empty).Trim();
        if (given.Length > 0)
        {
            return new LaneImportTarget(given, "istekte verildi (?project=)");
        }

        var projects = existing.Seats.Select(s => s.Project).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.Ordinal).ToList();
        if (projects.Count == 1)
        {
            return new LaneImportTarget(projects[0],
                $"istekte VERILMEDI; defterde tek proje kovasi var ('{projects[0]}') ve o kullanildi");
        }

        throw new ConductorException(
            "lane.import.project.required",
            ConductorErrorKind.Rejected,
            "eski rol haritasi GLOBAL'di (proje boyutu yok), yuva defteri ise proje-eksenli. " +
            "Hangi proje kovasina yazilacagi VARSAYILAMAZ" +
            (projects.Count == 0 ? " ve defterde cozume esas alinacak tek bir proje de yok." : $" ve defterde birden fazla proje var ({string.Join(", ", projects)}).") +
            " '?project={slug}' ile ADIYLA verin; birden fazla projeye cogaltma YAPILMAZ.")
        {
            Extensions = new Dictionary<string, object?>
            {
                ["file"] = existing.SourcePath,
                ["knownProjects"] = projects,
            },
        };
    }

    /// <summary>
    /// The ILaneSeatStore read with the ledger's read failures converted into a disclosed refusal.
    /// Migration never writes over a ledger it could not read.
    /// </summary>
    public static LanesConfig ReadLedger(ILaneSeatStore lanes)
    {
        try
        {
            return lanes.Load();
        }
        catch (Exception ex) when (ex is ConductorException or System.Data.Common.DbException)
        {
            throw new ConductorException(
                "lane.import.unreadable.ledger",
                ConductorErrorKind.Rejected,
                $"Yuva defteri OKUNAMADI: {ex.Message} Goc, okunamayan bir defterin ustune yazmaz.",
                ex);
        }
    }

    /// <param name="project">Target project, as resolved by ResolveProject.</param>
    public static LaneImportPlan Plan(LegacyLaneScan scan, LanesConfig existing, string project)
    {
        var entries = new List<LaneImportEntry>();
        var warnings = new List<string>();

        foreach (var value in scan.Values.OrderBy(v => v.Lane, StringComparer.Ordinal).ThenBy(v => v.Field, StringComparer.Ordinal))
        {
            if (value.Field == "claudePath")
            {
                warnings.Add($"'{project}/{value.Lane}' seridinin claude yolu '{value.Value}' ({value.ConfigKey}) yuvaya TASINMAZ: " +
                    "calistirici yolu makinede (calistirici, kabuk) basina tek satirdir. " +
                    "Gerekliyse PUT /runner-paths/claude/{kabuk} ile yazin.");
                continue;
            }

            var existingSeat = existing.Find(project, value.Lane);
            var ledgerValue = value.Field switch
            {
                "role" => existingSeat?.Role,
                "target" => existingSeat?.Target,
                _ => null,
            };
            if (value.Field == "target" && !IsKnownTarget(value.Value))
            {
                // Carried AS-IS: the migration carries values, it does not correct them.
                warnings.Add($"'{project}/{value.Lane}' seridinin hedefi '{value.Value}' TANINMIYOR (gecerli: wsl | windows). " +
                    "Deger OLDUGU GIBI tasinir -- arac degerleri tasir, DUZELTMEZ; bugun de bu deger tur baslatmiyordu ve " +
                    "tasindiktan sonra da baslatmaz. Duzeltme operatorde.");
            }

            if (!string.IsNullOrWhiteSpace(ledgerValue))
            {
                entries.Add(string.Equals(ledgerValue.Trim(), value.Value, StringComparison.Ordinal)
                    ? new LaneImportEntry(value.Lane, value.Field, value.Value, "same",
                        $"defterde AYNI deger zaten var ('{value.Value}'); yazim gereksiz. Kaynak: {value.Source}")
                    : new LaneImportEntry(value.Lane, value.Field, value.Value, "conflict",
                        $"defterde FARKLI deger var: '{ledgerValue.Trim()}' (defter) vs '{value.Value}' (eski anahtar {value.ConfigKey}). " +
                        $"Ustune YAZILMAZ -- hangisinin dogru oldugu operatorun bilgisi. Kaynak: {value.Source}"));
                continue;
            }

            if (value.Field == "role" && string.Equals(value.Value, value.Lane, StringComparison.OrdinalIgnoreCase))
            {
                entries.Add(new LaneImportEntry(value.Lane, value.Field, value.Value, "identity-noop",
                    $"rol serit adina ESIT ('{value.Value}'); yazilmadi. Kayitsiz serit zaten role esitlenir (LaneRoleResolver), " +
                    "yani DAVRANIS birebir ayni kalir; yazmak ise kaynagi 'identity'den 'lane-map'e cevirip " +
                    "\"kayit oyle diyor\" ile \"kayit yok\" ayrimini OLDURURDU."));
                continue;
            }

            entries.Add(new LaneImportEntry(value.Lane, value.Field, value.Value, "write",
                $"defterde slot BOS; deger tasinacak. Kaynak: {value.Source}"));
        }

        return new LaneImportPlan(project, entries, warnings, BlockReason(scan, entries));
    }

    /// <summary>A disclosed <see cref="LaneImportPlan.BlockedBy"/> reason, or null when the plan can be
    /// applied: unmeasured sources, conflicting sources and conflicts with the ledger all block it.</summary>
    private static ConductorError? BlockReason(LegacyLaneScan scan, IReadOnlyList<LaneImportEntry> entries)
    {
        if (!scan.SourcesMeasured)
        {
            // "Not measured" must never masquerade as "no conflict" (plan sec.3.4).
            return ConductorError.Instrument("lane.import.sources.unmeasured",
                "config saglayicilari tek tek OKUNAMADI, dolayisiyla ayni anahtarin iki kaynakta ayrisip ayrismadigi BILINMIYOR. " +
                "Bilinmeyen, 'cakisma yok' ile ayni sey degildir -- olculemeyen bir sarti saglanmis saymaktansa yazim yapilmaz.");
        }

        if (scan.SourceConflicts.Count > 0)
        {
            // The same key readable from two sources with DIFFERING values blocks the import.
            return ConductorError.Conflict("lane.import.source.conflict",
                string.Join(" | ", scan.SourceConflicts));
        }

        var ledgerConflicts = entries.Where(e => e.Disposition == "conflict").ToList();
        if (ledgerConflicts.Count > 0)
        {
            return ConductorError.Conflict("lane.import.ledger.conflict",
                "mevcut yuva defteri ile eski anahtarlar " +
                $"{ledgerConflicts.Count} noktada AYRISIYOR ve defter ustune yazilmaz -> " +
                string.Join(" | ", ledgerConflicts.Select(c => $"{c.Lane}.{c.Field}")) +
                ". Import KISMEN de uygulanmaz (yarim goc, iki yerde yarim kurulum demektir); " +
                "cakisan satiri appsettings'ten silin ya da defterdeki degeri duzeltin.");
        }

        return null;
    }

    private static bool IsKnownTarget(string value)
        => string.Equals(value, "wsl", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "windows", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Builds the one record of the import: the merged seats, the JSON to be written and its
/// canonical hash, which the apply request must present.
/// </summary>
public static class LaneImportRenderer
{
    private static readonly System.Text.Json.JsonSerializerOptions Indented = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>The seats the import writes: for each lane touched, its existing seat (or a new one)
    /// with the imported role/target applied.</summary>
    public static IReadOnlyList<LaneSeat> Merge(LanesConfig existing, string project, IReadOnlyList<LaneImportEntry> writes)
    {
        var merged = new List<LaneSeat>();
        var byLane = writes.GroupBy(w => w.Lane, StringComparer.OrdinalIgnoreCase);
        foreach (var group in byLane.OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var seat = existing.Find(project, group.Key)
                ?? new LaneSeat(project, group.Key, null, null, null, null);
            foreach (var w in group)
            {
                seat = w.Field switch
                {
                    "role" => seat with { Role = w.Value },
                    "target" => seat with { Target = w.Value },
                    _ => throw ConductorException.Rejected("lane.import.unknown.field", $"'{w.Field}' yuva alani degil; goc yalniz role/target tasir."),
                };
            }
            merged.Add(seat);
        }
        return merged;
    }

    public static string Render(IReadOnlyList<LaneSeat> seats)
        => System.Text.Json.JsonSerializer.Serialize(seats, Indented);

    public static string Hash(string content)
        => "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content))).ToLowerInvariant();

    /// <summary>A presented hash, with or without the <c>sha256:</c> prefix, compared case-insensitively.</summary>
    public static bool HashMatches(string provided, string expected)
    {
        var candidate = (provided ?? string.Empty).Trim();
        if (candidate.Length == 0)
        {
            return false;
        }

        if (!candidate.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            candidate = "sha256:" + candidate;
        }

        return string.Equals(candidate, expected, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>What the import plans for each (lane, field) seen in a config source, its warnings,
/// and the reason it is blocked, if any.</summary>
/// <remarks>
/// <c>project</c> is the target the entries were admitted for. Two plans can carry identical
/// entries for different projects.
///
/// <c>blockedBy</c> is set when the plan must not be applied: a plan that could not read the
/// sources at all is NOT evidence of an empty bag and must never masquerade as "no conflict".
/// </remarks>
public sealed record LaneImportPlan(
    string Project,
    IReadOnlyList<LaneImportEntry> Entries,
    IReadOnlyList<string> Warnings,
    PriroTec.Conductor.Errors.ConductorError? BlockedBy)
{
    /// <summary>What the apply will actually write: only "write" entries (no-ops whose meaning is
    /// the ABSENCE of a record are never written -- see identity-noop).</summary>
    public IReadOnlyList<LaneImportEntry> Writes { get; } = Entries.Where(e => e.Disposition == "write").ToList();

    public int Count(string disposition) => Entries.Count(e => e.Disposition == disposition);
}

public sealed record LaneImportEntry(string Lane, string Field, string Value, string Disposition, string Reason);

/// <summary>Which project an import is being filled for, and how that was decided.</summary>
/// <remarks><c>Source</c> says where the answer came from: the request, or the single project
/// found in the ledger.</remarks>
public sealed record LaneImportTarget(string Project, string Source);
