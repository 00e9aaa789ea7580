using System.Collections.Frozen;

namespace PriroTec.ProbeSuite.Orchestration;

/// Measurement path naming in TWO namespaces, in one content-free table. Both forms carry no
/// score text, candidate content or raw capture and are safe to print and to key samples on;
/// every sample already carries `measurement_path` so no observation is rewritten.
public static class MeasurementPathNaming
{
    private static readonly Dictionary<MeasurementPath, PathNaming> Names = new()
    {
        [MeasurementPath.KabiliyetDispatch] = new("kabiliyet/dispatch", "A", PathFunction.Kabiliyet),
        [MeasurementPath.KabiliyetKod] = new("kabiliyet/kod", "C-CLI", PathFunction.Kabiliyet),
        [MeasurementPath.TavanReviewRest] = new("tavan/review@rest", "D-REST", PathFunction.Tavan),
        [MeasurementPath.TavanReviewYerel] = new("tavan/review@yerel", "D-loc", PathFunction.Tavan),
        [MeasurementPath.KabiliyetReviewCli] = new("kabiliyet/review@cli", "D-CLI", PathFunction.Kabiliyet),
        [MeasurementPath.YolRest] = new("yol@rest", "E-REST", PathFunction.Yol),
        [MeasurementPath.YolYerel] = new("yol@yerel", "E-loc", PathFunction.Yol),
        [MeasurementPath.TavanKod] = new("tavan/kod", "C", PathFunction.Tavan),
        [MeasurementPath.NitelikTopoloji] = new("nitelik/topoloji", "B", PathFunction.Nitelik),
        [MeasurementPath.GirdiDisiplin] = new("girdi/disiplin", "E-ham", PathFunction.Girdi)
    };

    /// axis-registry.json top-level group -> FUNCTION, shipped verbatim so a consumer never
    /// guesses the grouping from a label. Unmapped prefixes are `PathFunction.Unassigned`.
    public static readonly IReadOnlyDictionary<string, PathFunction> PrefixFunctions =
        new Dictionary<string, PathFunction>(StringComparer.Ordinal)
        {
            ["kabiliyet"] = PathFunction.Kabiliyet,
            ["yol"] = PathFunction.Yol,
            ["tavan"] = PathFunction.Tavan,
            ["nitelik"] = PathFunction.Nitelik,
            ["girdi"] = PathFunction.Girdi
        };

    /// Full naming record for a path (canonical and legacy labels plus function class).
    public static PathNaming Of(MeasurementPath path)
        => Names.GetValueOrDefault(path);

    /// Every mapped path with its naming, for the per-entry `path_functions` field.
    public static IReadOnlyDictionary<MeasurementPath, PathNaming> All => Names;

    /// Canonical axis-path string, as shipped in axis-registry.json/axis-evidence.json.
    public static string Canonical(MeasurementPath path) => Names[path].Canonical;

    /// Pre-existing legacy label (kept for backward compatibility).
    public static string LegacyLabel(MeasurementPath path) => Names[path].LegacyLabel;

    /// Experimental-function class of a measurement path.
    public static PathFunction Function(MeasurementPath path) => Names[path].Function;

    /// One normalized axis NUMBER of a path (content before the first `@`): two axes
    /// are the same number only when these strings are equal -- never substring-match.
    public static string AxisFamily(MeasurementPath path)
        => Canonical(path).Split('@', StringSplitOptions.None)[0];

    /// Whether a sample of this path carries a role/layer/cell identity at all. Cells are
    /// role/layer/scenario-keyed; function-read axes carry no cell identity, so
    /// reconstructing one from assignment defaults would fabricate a cell.
    public static bool CarriesRoleLayerCell(MeasurementPath path)
        => Function(path) is PathFunction.Kabiliyet or PathFunction.Tavan;

    /// Resolve a legacy in-corpus label to its path. False means the label was never
    /// shipped -- matching is EXACT-EQUALITY (never substring/prefix), so a fabricated
    /// or partial label can never resolve.
    public static bool TryResolveLegacy(string legacyLabel, out MeasurementPath path)
    {
        foreach (var (candidatePath, naming) in Names)
        {
            if (string.Equals(naming.LegacyLabel, legacyLabel, StringComparison.OrdinalIgnoreCase))
            {
                path = candidatePath;
                return true;
            }
        }
        path = MeasurementPath.KabiliyetDispatch;
        return false;
    }

    /// Resolve a canonical axis-path string to its path. Same exact-equality rule.
    public static bool TryResolveCanonical(string canonical, out MeasurementPath path)
    {
        foreach (var (candidatePath, naming) in Names)
        {
            if (string.Equals(naming.Canonical, canonical, StringComparison.OrdinalIgnoreCase))
            {
                path = candidatePath;
                return true;
            }
        }
        path = MeasurementPath.KabiliyetDispatch;
        return false;
    }
}
