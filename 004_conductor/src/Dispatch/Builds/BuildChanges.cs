namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// What an acceptance is reproduced from: the two project versions
/// between which the change happened and the paths it touched.
/// </summary>
public sealed record BuildChanges(
    string Base,
    string Head,
    IReadOnlyList<string> Paths,
    /// <summary>
    /// The project the change came from, when it was not produced here.
    /// </summary>
    string? Origin = null)
{
      /// <summary>
      /// The name that marks a working-tree version.
      /// </summary>
      public const string WorkingTree = "calisma-agaci";

      /// <summary>
      /// The change as base..head. Hex shas longer than eight characters
      /// are shortened to their first eight.
      /// </summary>
      public string Range => Short(Base) + ".." + Short(Head);

      /// <summary>True when the change names an origin and carries no paths.</summary>
      public bool IsCollapsed => Paths.Count == 0 && Origin is not null;

      internal static string Short(string sha) =>
          sha.Length > 8 && sha.All(char.IsAsciiHexDigit) ? sha[..8] : sha;
}
