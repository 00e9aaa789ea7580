/*
 * Maps lane kinds between raw text, intents and two canonical constants, and supplies the
 * message-derived ledger locations used in lane errors. Parse trims its input and matches it
 * case-insensitively against All, returning the canonical constant, null for blank input, and a
 * rejection that lists every allowed value otherwise. OnDemandPath builds its message around
 * LaneSeatLedger.Home.
 */
namespace PriroTec.Conductor.Dispatch;

// Lane kinds: work | review.
public static class LaneSeatKinds
{
    public const string InvalidCode = "lane.kind.invalid";

    public const string Work = "work";
    public const string Review = "review";

    /// <summary>
    /// All is both the lookup set for Parse and the list shown in its rejection message, so a new
    /// kind must be added here to be accepted.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Work, Review];

    // verify maps to the review kind; every other intent to work.
    public static string ForIntent(string? intent) =>
        string.Equals(intent, "verify", StringComparison.OrdinalIgnoreCase)
            ? Review
            : Work;

    // Named validation for a CLI/profile boundary. Null/blank is unspecified.
    public static string? Parse(string? raw)
    {
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // The stored constant is returned, not the input, so " REVIEW " becomes "review".
        var match = All.FirstOrDefault(
            k => string.Equals(k, value, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            throw Conductor.Errors.ConductorException.Rejected(InvalidCode,
            Conductor.Messages.ConductorMessages.Text(InvalidCode,
                ("raw", raw),
                ("values", string.Join(" | ", All))),
            extensions: Conductor.Errors.ErrorParams.Of(("project", null), ("lane", null),                ("raw", raw)));
        }

        return match;
    }
}

public static class LaneSeatIdentity
{
    public const string DerivedCode = "lane.identity.derived";

    public const string CreateRetiredCode = "lane.seat.create.retired";

    /// <summary>
    /// Unlike Home, this text is rebuilt on every access.
    /// </summary>
    public static string OnDemandPath =>
        Conductor.Messages.ConductorMessages.Text(
            "lane.seat.identity.on.demand.path",
            ("where", LaneSeatLedger.Home));
}

public static class LaneSeatLedger
{
    /// <summary>
    /// Both locations are resolved once, when the class is first used.
    /// </summary>
    public static readonly string Home =
        Conductor.Messages.ConductorMessages.Text("place.projects.lanes");
    public static readonly string ClonesHome =
        Conductor.Messages.ConductorMessages.Text("place.projects.clones");
}
