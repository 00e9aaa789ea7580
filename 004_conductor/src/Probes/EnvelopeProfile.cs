namespace PriroTec.Conductor.Probes;

/// <summary>
/// A MEASURED per-model, per-arm context envelope (spacey-monkey T4.6, "measured, not pretended").
/// Keyed by <see cref="ModelKey"/> + <see cref="Arm"/>.
///
/// Stored SEPARATELY from <see cref="ModelCharacteristic"/> — its field set carries no context /
/// envelope field at all, so this is a new table rather than new nullable columns on it (which would
/// present every other reader with envelope meaning).
///
/// <para><see cref="Arm"/> is the conductor's own axis name (<see cref="CellKey.Axis"/>), not any
/// cross-substrate id. The CLI's <c>--arm</c> labels the process-boundary harness class and differs
/// per transport, so it can never key this store.</para>
///
/// <para>Two DISTINCT numbers, deliberately kept apart:
/// <list type="bullet">
///   <item><see cref="ContextLength"/> — the OBSERVED context the run demonstrably ran at. E-CLI's
///         <c>FinalObservedContextTokens</c> (agent-cli's runtime loaded-context observation, not the
///         requested number) and E-LE's <c>EffectiveConfig["context_length"]</c> (read back from the
///         live serializer). The loaded context is only ever RAISED and the previous one restored.</item>
///   <item><see cref="DeclaredContext"/> — the model's DECLARED context length, surfaced by the
///         read-only <c>GET /api/models</c> catalog observation ability (the OpenAI-shape catalog row's
///         <c>max_context_length</c>). Never the source of a loaded value (CLAUDE.md §11.3): it is
///         configurable and rarely the runnable ceiling.</item>
/// </list></para>
///
/// <para><see cref="MaxOutput"/> never comes off a wire. Anthropic has no <c>max_output_length</c>
/// field at all — the ceiling rides in the accepted-values list of the INVALID probe parameter, which
/// <see cref="CliLoadedContextProbe.ProbeAsync"/> reads off the live error. It stays null while
/// loaded-context observation succeeds and no
/// <c>max_tokens</c> value has been probed (stated on the Display panel), and the field is shaped for
/// the LM Studio arm to fill the same way rather than for two provider vocabularies to be guessed at.</para>
///
/// <para>Presentation-free: the <see cref="Note"/> is machine-authored context and carries its
/// <see cref="NoteCode"/> + <see cref="NoteParams"/> beside the English sentence — "the client gets a
/// code... ALWAYS"; the consuming repo phrases and translates (the exported store presents these columns).</para>
/// </summary>
public sealed record EnvelopeProfile(
    string ModelKey,
    string Arm,
    long? ContextLength,
    long? DeclaredContext,
    long? MaxOutput,
    string Source,
    string? MeasuredByRunId,
    string? EvidenceRef,
    string? Note,
    DateTimeOffset UpdatedAt)
{
    /// <summary>The component catalogue key for <see cref="Note"/> (CLAUDE.md §3a) — the presentation
    /// layer renders THIS; the English <see cref="Note"/> above is the conductor's structured fallback,
    /// and the two must stay in agreement.</summary>
    public string? NoteCode { get; init; }

    /// <summary>The ICU parameters <see cref="NoteCode"/>'s message is formatted with.</summary>
    public IReadOnlyDictionary<string, object?>? NoteParams { get; init; }
}

/// <summary>Named constants for <see cref="EnvelopeProfile.Source"/> — the basis a stored envelope
/// number rests on. Row schemas are case-sensitive, so the values are named once rather than re-typed
/// at each write site; a reader that meets a basis outside this set renders it RAW rather than
/// inventing a translation.</summary>
public static class EnvelopeProfileSources
{
    /// <summary>The number is the model's baked declared context (catalog <c>max_context_length</c>) —
    /// configured, not demonstrated loadable.</summary>
    public const string Declared = "declared";

    /// <summary>The number is the OBSERVED context of a run — loaded and demonstrated.</summary>
    public const string Measured = "measured";

    /// <summary>The closed set of bases this table may legitimately carry. Anything outside it is
    /// surfaced to the operator as-is rather than described from an invented catalogue entry.</summary>
    public static bool IsKnown(string? source) =>
        source == Declared || source == Measured;
}
