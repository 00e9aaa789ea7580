namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Does a reported outcome correspond to <paramref name="test"/>? Pure.</summary>
public sealed partial record BuildTestOutcome
{
    /// <summary>vitest: file is matched by suffix, then the test name (a load error matches on the file alone).
    /// mstest: the test's "Class.Method" name is matched against the reported method and the outcome's class.</summary>
    public static bool Matches(BuildTestOutcome outcome, BuildOldCodeTest test)
    {
        if (outcome.File is not null)
            return outcome.File.Replace('\\', '/').EndsWith(test.Path, StringComparison.OrdinalIgnoreCase)
                   && (outcome.Kind == BuildTestOutcomeKind.LoadError
                       || string.Equals(outcome.Name, test.Name, StringComparison.Ordinal));

        // A load error carries no name, but its non-null file pins it to this test's file.
        var split = test.Name.LastIndexOf('.');
        if (split <= 0 || outcome.Class is null) return false;
        var (className, method) = (test.Name[..split], test.Name[(split + 1)..]);
        var reported = outcome.Name.AsSpan();
        var paren = reported.IndexOf('(');
        if (paren >= 0) reported = reported[..paren];
        var dot = reported.LastIndexOf('.');
        return reported[(dot + 1)..].Trim().Equals(method, StringComparison.Ordinal)
               && string.Equals(outcome.Class[(outcome.Class.LastIndexOfAny(['.', '+']) + 1)..], className, StringComparison.Ordinal)
               && (test.Namespace is null || outcome.Class.StartsWith(test.Namespace + ".", StringComparison.Ordinal));
    }
}
