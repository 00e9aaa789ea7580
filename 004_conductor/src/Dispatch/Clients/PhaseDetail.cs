namespace PriroTec.Conductor.Dispatch.Clients;

using System.Collections.Immutable;
using System.Text.Json;


/// <summary>
/// <c>phase status</c> çıktısındaki tek bir fazın ayrıntısı.
/// </summary>
public sealed record PhaseDetail(
    int Number,
    string Name,
    string Role,
    string Status,
    string Scope,
    string WorkType,
    string Stack,
    PhaseTaskContext TaskContext,
    PhaseReview? LatestReview = null,
    IReadOnlyList<PhaseChecklistItemStatus>? Checklist = null,
    IReadOnlyList<PhaseRuleText>? Rules = null,
    string? Binding = null,
    string? GitCommit = null,
    JsonElement? UndeclaredAtClosure = null,
    UpstreamBindingReport? UpstreamBinding = null,
    bool? HasCheckpoint = null,
    PhaseHolder? Holder = null)
{
    /// <summary>Binding boş değilse ve "yok" değilse true.</summary>
    public bool HasBinding => IsBinding(Binding);

    /// <summary>Değer boş değilse ve (sondaki noktalar atılınca) "yok" değilse bir bağlamadır.</summary>
    public static bool IsBinding(string? binding) =>
        !string.IsNullOrWhiteSpace(binding)
        && !binding.Trim().TrimEnd('.').Equals("yok", StringComparison.OrdinalIgnoreCase);


    /// <summary>UndeclaredAtClosure boş olmayan bir değer taşıyorsa true.</summary>
    public bool HasUndeclaredClosureStamp => UndeclaredAtClosure switch
    {
        null => false,
        { ValueKind: JsonValueKind.String } v => !string.IsNullOrWhiteSpace(v.GetString()),
        { ValueKind: JsonValueKind.Array } v => v.GetArrayLength() > 0,
        { ValueKind: JsonValueKind.Object } v => v.EnumerateObject().Any(),
        { ValueKind: JsonValueKind.Number } or { ValueKind: JsonValueKind.True } => true,
        _ => false,
    };
}
