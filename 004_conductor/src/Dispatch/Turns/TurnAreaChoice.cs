using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// One phase's area annotation, carried out on the turn result so the environment line
/// (<see cref="ConductorMessages"/>) can mention it.
/// </summary>
/// <param name="Area">The area key the dispatch carries under.</param>
/// <param name="Origin">How the area was chosen; <c>given</c> means the caller supplied it.</param>
/// <param name="DispatchId">The dispatch this area was recorded against.</param>
/// <param name="DefaultOutcome">The area the defaulting rule chose.</param>
/// <param name="ChosenAt">When the attribution was recorded.</param>
/// <param name="ChosenBy">Who recorded it.</param>
/// <param name="JournalEntry">The journal's area entry for this turn, when
/// <see cref="Origin"/> is <c>given</c> and <see cref="DefaultOutcome"/> differs from
/// <see cref="Area"/>.</param>
public sealed record TurnAreaChoice(
    string Area,
    string Origin,
    string DispatchId,
    string DefaultOutcome,
    DateTimeOffset ChosenAt,
    string ChosenBy,
    string? JournalEntry = null)
{
    /// <summary>Builds from a recorded <see cref="PhaseAreaChoice"/>.</summary>
    public static TurnAreaChoice Of(PhaseAreaChoice choice, string origin, string language) =>
        new(
            choice.AreaKey,
            origin,
            choice.DispatchId,
            choice.DefaultOutcome,
            choice.ChosenAt,
            choice.ChosenBy,
            origin == "given" && !string.Equals(choice.DefaultOutcome, choice.AreaKey, StringComparison.OrdinalIgnoreCase)
                ? TurnAreaJournal.Entry(language, choice.AreaKey, choice.DefaultOutcome, choice.DispatchId)
                : null);

    /// <summary>The environment line telling the turn which area it carries under and how
    /// that area was chosen.</summary>
    public static string EnvironmentLine(string area, string origin, string defaultOutcome, string dispatchId) =>
        origin == "given"
            ? ConductorMessages.Text("turn.message.environment.area#given", ("area", area), ("default", defaultOutcome))
            : ConductorMessages.Text("turn.message.environment.area#recorded", ("area", area), ("dispatchId", dispatchId), ("default", defaultOutcome));
}
