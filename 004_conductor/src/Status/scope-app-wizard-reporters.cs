namespace PriroTec.Conductor.Status;

using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Dispatch.Paths;

/// <summary>
/// Bir yapı adımının test sonucunu hangi biçimde okuyacağı: türe göre seçenekler,
/// önerilen seçim, doğrulama ve manifeste yazılacak değer.
/// </summary>
public static class ScopeAppWizardReporters
{
    /// <summary>Sonuç okunmaz.</summary>
    public const string None = "yok";

    /// <summary>Vitest'in JSON raporu.</summary>
    public const string VitestJson = "vitest-json";

    /// <summary>dotnet test'in TRX raporu.</summary>
    public const string Trx = "trx";

    /// <summary>Türe göre seçenekler. Tanınmayan türde boş.</summary>
    public static IReadOnlyList<string> Options(string kind)
        => Kind(kind) is { } k && k == BuildStepKind.DotnetTest ? TestOptions
         : Kind(kind) is { } n && n == BuildStepKind.NpmScript ? NpmOptions
         : [];

    /// <summary>
    /// Adımın okunacak biçimi: dotnet test için TRX, npm betiği için adımda yazılı reporter
    /// (<see cref="BuildStepSpec.Reporter"/>) ya da yok; diğer türlerde null.
    /// </summary>
    public static string? Of(BuildStepSpec spec) => spec.Kind switch
    {
        BuildStepKind.DotnetTest => Trx,
        BuildStepKind.NpmScript => spec.Reporter ?? None,
        _ => null,
    };

    /// <summary>
    /// Yapımcıya önerilen seçim: npm betiği vitest çalıştırıyorsa vitest-json, yoksa yok;
    /// diğer türlerde <see cref="Of"/>.
    /// </summary>
    public static string? Suggested(BuildStepSpec spec, IBuildTreeView tree)
    {
        if (spec.Kind != BuildStepKind.NpmScript) return Of(spec);

        var root = RepoPaths.Relative(spec.Path);
        var pkg = root.Length == 0 ? "package.json" : root + "/package.json";
        var scope = ScopeWizardSteps.Scripts(tree, pkg);
        var script = scope.Item1?.FirstOrDefault(s => s.Item1 == spec.Script);
        return script is { Item1: not null } hit && ScopeWizardSteps.RunsVitest(hit.Item2)
            ? VitestJson : None;
    }

    /// <summary>Değer bu tür için geçerliyse küçük harfli hâli, değilse null.</summary>
    public static string? Valid(string kind, string value)
    {
        var low = value.Trim().ToLowerInvariant();
        return Options(kind).Contains(low) ? low : null;
    }

    /// <summary>Manifeste yazılacak reporter: yalnız npm betiğinde vitest-json; diğerlerinde null.</summary>
    public static string? Manifest(string kind, string value) => Kind(kind) switch
    {
        BuildStepKind.NpmScript when value == VitestJson => VitestJson,
        _ => null,
    };

    /// <summary>Adıyla <see cref="BuildStepKind"/>; tanınmıyorsa null.</summary>
    private static BuildStepKind? Kind(string kind)
        => BuildPlan.KindNames.TryGetValue(kind.Trim(), out var k) ? k : null;

    private static readonly IReadOnlyList<string> NpmOptions = [None, VitestJson];
    private static readonly IReadOnlyList<string> TestOptions = [Trx];
}
