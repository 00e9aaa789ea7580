using PriroTec.Conductor.Probes;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>
/// The bases a turn's budget can rest on, named so an absent or failed envelope
/// can never masquerade as a measured one in a later packet or summary.
/// </summary>
public static class LocalTurnBudgetBasis
{
    public const string Measured = "measured";
    /// <summary>Feature gate off: the machine layer, exactly, with no profile decision made.</summary>
    public const string FlagOff = "flag-off";
    /// <summary>Flag on, but the tool has no profile capability name (e.g. research,
    /// decomposition): the machine layer, and the turn says it never asked the profile.</summary>
    public const string Unmapped = "unmapped";
    /// <summary>Flag on and mapped, but no usable profile is held for the capability.</summary>
    public const string Absent = "absent";
    /// <summary>A profile is held but declares no known <c>max_output_tokens</c>: the
    /// <c>declared_context</c> cannot be handed to a model without having been converted, so
    /// the whole budget falls back to the machine layer and says so.</summary>
    public const string Declared = "declared";
    /// <summary>A measured envelope is missing its declared context, its maximum output, or
    /// both: the profile is not fit to budget from. Stronger than <see cref="Absent"/>, which
    /// is about there being nothing to budget from at all.</summary>
    public const string Incomplete = "incomplete";

    /// <summary>
    /// Every value a turn's budget can rest on. A consumer that reads the per-turn summary
    /// validates <c>budget_basis</c> against this set, so a new basis added here without that
    /// consumer learning it fails loudly instead of being assumed.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [Measured, FlagOff, Unmapped, Absent, Declared, Incomplete];
}

/// <summary>
/// The resolved value budgeted arithmetic reads — the context-headroom estimate,
/// the output reserve, and the loaded-context validation. <see cref="Basis"/>
/// says which envelope layer produced it; <see cref="Capability"/> is the profile
/// tier that was consulted, or null when none was. Immutable for a turn: an edited
/// profile applies to the next turn.
/// </summary>
public sealed record LocalTurnBudget(
    string Basis,
    string? Capability,
    long? MeasuredDeclaredContext,
    long MaxOutputTokens,
    long WindowGuardTokens,
    string? EvidenceRef = null)
{
    /// <summary>
    /// True only when the turn budgeted from a usable measured profile. The value is
    /// non-null exactly when this holds — measured budgeting never falls back to LMS's
    /// loaded window, and never reads a layer above the machine config.
    /// </summary>
    public bool IsMeasured => Basis == LocalTurnBudgetBasis.Measured;

    /// <summary>
    /// The declared context a model pinned to <paramref name="loadedContextTokens"/> is
    /// required to keep. On the fallback bases the loaded window stands in for it and
    /// the machine layer says how much of it is conversation; on a measured basis it is
    /// the profile's full claim, which is the whole point of measuring.
    /// </summary>
    public long DeclaredFor(long loadedContextTokens) =>
        IsMeasured
            ? MeasuredDeclaredContext!.Value
            : loadedContextTokens - WindowGuardTokens;

    /// <summary>The machine layer as a budget: the machine's own floor, resting on nothing
    /// read from LM Studio. Used when a turn cannot budget from a profile at all.</summary>
    public static LocalTurnBudget Machine(LocalModelValues local, string basis,
        string? capability = null) =>
        new(basis, capability, null, local.MaxOutputTokens, local.WindowGuardTokens);
}

/// <summary>
/// Resolves one turn's budget from the envelope layers. Total for the feature
/// gate and the capability mapping: switched off, or pointed at a tool with no
/// capability, it answers with the machine layer and the turn never reads a profile.
/// Falls back — never throws — when a mapped profile is missing, is not measured,
/// or is missing its declared context or maximum output; each case says which it was.
/// </summary>
public static class LocalTurnBudgetResolver
{
    /// <summary>The envelope profile tier each measured-eligible tool consults. Only
    /// human-gated coding and review are measured-eligible; every other local tool —
    /// research, summarize, investigate, image understanding, decomposition — has no
    /// capability name, so it stays on the machine layer even with the gate switched
    /// on, and its turns say <see cref="LocalTurnBudgetBasis.Unmapped"/>.</summary>
    public static string? CapabilityOf(string? workType) => workType switch
    {
        "development" => "code",
        "review" => "review",
        _ => null,
    };

    /// <summary>A profile that was not measured is a real profile, but its limits were
    /// never converted — so the budget goes back to the machine layer and says <see
    /// cref="LocalTurnBudgetBasis.Declared"/>, rather than pinning a model to a value with an
    /// unknown unit.</summary>
    public static string? UsableBasis(Probes.EnvelopeProfile profile) =>
        profile.Source != "measured" ? LocalTurnBudgetBasis.Declared
        : profile.DeclaredContext is null || profile.MaxOutput is null ? LocalTurnBudgetBasis.Incomplete
        : null;

    /// <param name="useMeasuredEnvelope">The <c>local.use_measured_envelope</c> value
    /// at the turn's start. False yields the machine layer, exactly.</param>
    /// <param name="workType">The dispatch tool's work type.</param>
    /// <param name="envelopeOf">Usable-only envelope lookup; the resolver makes at
    /// most one, and only when the gate is on and a capability is mapped.</param>
    public static LocalTurnBudget Resolve(
        bool useMeasuredEnvelope,
        string? workType,
        Func<string, Probes.EnvelopeProfile?> envelopeOf,
        LocalModelValues local)
    {
        var capability = CapabilityOf(workType);
        if (!useMeasuredEnvelope)
            return LocalTurnBudget.Machine(local, LocalTurnBudgetBasis.FlagOff, capability);
        if (capability is null)
            return LocalTurnBudget.Machine(local, LocalTurnBudgetBasis.Unmapped);

        var profile = envelopeOf(capability);
        if (profile is null)
            return LocalTurnBudget.Machine(local, LocalTurnBudgetBasis.Absent, capability);
        var fallback = UsableBasis(profile);
        if (fallback is not null)
            return LocalTurnBudget.Machine(local, fallback, capability);

        return new LocalTurnBudget(
            LocalTurnBudgetBasis.Measured,
            capability,
            profile.DeclaredContext,
            profile.MaxOutput!.Value,
            local.WindowGuardTokens,
            profile.EvidenceRef);
    }
}
