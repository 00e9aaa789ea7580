/*
 * Checks ScopeEdits.Apply, which combines a ScopeEdit with chosen field values to produce new
 * manifest text and a diff, or the names of missing fields, or an error code. The cases declare an
 * unowned path behind a gate field and test each value against what its field accepts.
 */
using PriroTec.Conductor.Status;

namespace PriroTec.Conductor.Tests.Status;

public sealed class ScopeEditTests
{
    private const string Manifest = "{\n  \"web\": { \"cone\": [\"src/web\"] }\n}\n";

    private static ScopeEdit Edit(params ScopeEditField[] fields) => new("unowned-beyan", null!, null!, "tools/gen", fields, null);

    private static readonly ScopeEditField Gate = new("gate", [], "secim-gerekli", [], "insan yargisi");

    [Fact]
    public void Preview_DeclaresUnownedPathWithTheChosenGate()
    {
        // With no values given, the required gate field is reported as missing.
        Assert.Equal(["gate"], ScopeEdits.Apply(Manifest, Edit(Gate)).Missing);

        // The value is trimmed before it is written, so the padded value appears without its
        // spaces.
        var applied = ScopeEdits.Apply(Manifest, Edit(Gate), new Dictionary<string, IReadOnlyList<string>> { ["gate"] = [" el ile "] });

        Assert.Null(applied.Error);
        Assert.Contains("\"$unowned\": { \"tools/gen\": { \"gate\": \"el ile\" } }", applied.Text);
        Assert.Contains("+", applied.Diff);
        // The existing web entry survives unchanged next to the new $unowned block.
        Assert.Contains("\"web\": { \"cone\": [\"src/web\"] }", applied.Text);
    }

    /// <summary>
    /// Two values for a single field, a path that climbs out with .., and a value outside the
    /// offered options each give their own code and no text.
    /// </summary>
    [Theory]
    [InlineData("gate", false, "a|b", "scope.edit.field.single")]
    [InlineData("hedef", false, "../disari", "scope.edit.field.path")]
    [InlineData("gate", true, "yok", "scope.edit.field.option")]
    public void Preview_RejectsValuesTheFieldCannotTake(string name, bool withOptions, string given, string code)
    {
        var field = new ScopeEditField(name, [], "secim-gerekli", withOptions ? ["el ile"] : [], "");
        // Splitting on | is how one case supplies two values.
        var applied = ScopeEdits.Apply(Manifest, Edit(field), new Dictionary<string, IReadOnlyList<string>> { [name] = given.Split('|') });

        Assert.Equal(code, applied.ErrorCode);
        Assert.Null(applied.Text);
    }
}
