namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// The effort judgment: the model verdict and how the models are grouped.
/// </summary>
/// <param name="ModelVerdict">The verdict for the model; may be null.</param>
/// <param name="Overlapping">Models that could not be told apart from a class.</param>
public sealed record EffortJudgment(
    string? ModelVerdict,
    IReadOnlyList<IReadOnlyList<string>> Classes,
    IReadOnlyList<string> Overlapping,
    IReadOnlyList<string> Excluded,
    IReadOnlyList<string> Censored)
{
    /// <summary>All class members, flattened.</summary>
    public IReadOnlyList<string> Selectable
    {
        get
        {
            var all = new List<string>();
            all.AddRange(Classes.SelectMany(c => c));
            return all.AsReadOnly();
        }
    }
}
