/*
 * Holds the string codes for envelope canary notes, each under the probe.envelope.canary prefix,
 * and an All list that names each of the eight constants once.
 */
using System.Collections.Generic;

namespace PriroTec.Conductor.Probes;

/// <summary>The envelope canary note codes.</summary>
public static class EnvelopeNoteCodes
{
    /// <summary>
    /// All is built from these constants, so a new code shows up in it only when it is also added
    /// to the list below.
    /// </summary>
    public const string RunUnread = "probe.envelope.canary.run.unread";
    public const string ClassUngradable = "probe.envelope.canary.class.ungradable";
    public const string Blocked = "probe.envelope.canary.blocked";
    public const string NoEnvelope = "probe.envelope.canary.no.envelope";
    public const string Already = "probe.envelope.canary.already";
    public const string Invalid = "probe.envelope.canary.invalid";
    public const string Updated = "probe.envelope.canary.updated";
    /// <summary>
    /// ProfileNote ends in "note", unlike the other codes, which name an outcome.
    /// </summary>
    public const string ProfileNote = "probe.envelope.canary.note";

    /// <summary>Every envelope note code.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        RunUnread,
        ClassUngradable,
        Blocked,
        NoEnvelope,
        Already,
        Invalid,
        Updated,
        ProfileNote,
    ];
}
