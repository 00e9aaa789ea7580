/*
 * Builds the journal line that records a non-default area, written in the turn's language when the
 * message catalog knows that language.
 */
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Dispatch.Turns;

// Verilen alan varsayilandan farkliysa gunluge dusen satir, turun dilinde.
public static class TurnAreaJournal
{
    /// <summary>
    /// An unknown language falls back to the catalog's default language instead of failing the
    /// lookup.
    /// </summary>
    public static string Entry(string language, string area, string defaultOutcome, string dispatchId) =>
        ConductorMessages.For(ConductorMessages.Languages.Contains(language) ? language : ConductorMessages.Language)
            .Text("turn.journal.area", ("area", area), ("default", defaultOutcome), ("dispatchId", dispatchId));
}
