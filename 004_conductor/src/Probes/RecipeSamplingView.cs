namespace PriroTec.Conductor.Probes;

/// <summary>One ignored settings key: what the recipe recorded and what the
/// server reports now. Neutral wording — drift is information, never
/// prescription.</summary>
public sealed record RecipeDriftEntry(string Field, string Recipe, string Current);

/// <summary>The probe-vocabulary view of the recipe's sampling read: where
/// the settings come from, a note, and the keys that drifted.</summary>
public sealed record RecipeSamplingView(string Source, string Note, IReadOnlyList<RecipeDriftEntry> Drift);
