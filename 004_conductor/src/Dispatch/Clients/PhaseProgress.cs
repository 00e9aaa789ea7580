using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>
/// Which binding kind the conductor's resume report reported for a phase's upstream work. <see cref="HasBinding"/>
/// <c>false</c> is the <c>(no binding reported)</c> case.
/// </summary>
/// <param name="PhaseNumber">Which phase the binding was parsed for.</param>
/// <param name="Source">The resume report's <c>source</c>, or null when not found.</param>
/// <param name="Binding">
/// The binding kind — <c>depends_on</c> or <c>previous</c> — or null when the report didn't carry one.
/// </param>
public sealed record PhaseUpstreamBinding(int PhaseNumber, string? Source, string? Binding)
{
    /// <summary>The <c>depends_on</c> binding kind's exact value.</summary>
    public const string DependsOnSource = "depends_on";

    /// <summary>The <c>previous</c> binding kind's exact value.</summary>
    public const string PreviousSource = "previous";

    /// <summary>Whether the report carried a binding kind at all.</summary>
    public bool HasBinding => PhaseDetail.IsBinding(Binding);
}

/// <summary>
/// Resume's <c>upstream_report_binding</c> field as it travels on the wire: the parsed binding, or JSON <c>null</c>.
/// </summary>
/// <param name="Bound">The parsed binding, or null when the wire carried JSON <c>null</c>.</param>
[JsonConverter(typeof(UpstreamBindingReportConverter))]
public sealed record UpstreamBindingReport(PhaseUpstreamBinding? Bound);

internal sealed class UpstreamBindingReportConverter : JsonConverter<UpstreamBindingReport>
{
    public override bool HandleNull => true;

    public override UpstreamBindingReport? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        new(reader.TokenType == JsonTokenType.Null
            ? null
            : JsonSerializer.Deserialize<PhaseUpstreamBinding>(ref reader, options));

    public override void Write(
        Utf8JsonWriter writer,
        UpstreamBindingReport value,
        JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value?.Bound, options);
}

/// <summary>
/// One checklist item from a phase's STATUS bag, reported by the conductor's own executor.
/// </summary>
/// <param name="IsDone">Whether the executor reports the item done.</param>
/// <param name="Label">The item's own label.</param>
/// <param name="Description">Free text the executor wrote for the item.</param>
/// <param name="NeedsUserApproval">A user-facing item the executor asked for a ruling on.</param>
/// <param name="Note">A free-text note the executor left on the item.</param>
/// <param name="IsStuck">The executor's own stuck declaration. Defaults to <c>false</c>.</param>
public sealed record PhaseChecklistItemStatus(
    bool IsDone,
    string? Label = null,
    string? Description = null,
    bool NeedsUserApproval = false,
    string? Note = null,
    bool IsStuck = false);

/// <summary>
/// One rule block from the conductor's own <c>Status</c> bag.
/// </summary>
/// <param name="Id">The rule's stable id, or null when the executor omitted one.</param>
/// <param name="Disposition">The rule's disposition, or null when the executor omitted one.</param>
public sealed record PhaseRuleText(string RuleText, long? Id = null, string? Disposition = null);

/// <summary>
/// The requesting row's own work — the task number plus the project facts.
/// </summary>
/// <param name="TaskNumber">The task row's id.</param>
/// <param name="Project">The project's name.</param>
/// <param name="App">The project's application.</param>
/// <param name="Module">The project's module.</param>
/// <param name="ProjectNumber">The project's number.</param>
/// <param name="TaskRef">
/// The task's operator-facing ID (<c>rp_42</c>, <c>ag_12.3</c>), or null when the row has none.
/// </param>
public sealed record PhaseTaskContext(
    int TaskNumber,
    string Project,
    string App,
    string Module,
    int? ProjectNumber = null,
    string? TaskRef = null)
{
    /// <summary>
    /// The requesting task's operator-facing ID, falling back to its numeric id — <c>rp_42</c> when
    /// known, bare <c>42</c> for a row that has none.
    /// </summary>
    public string RefOrNumber() => RefOrNumber(TaskRef, TaskNumber);

    /// <summary>
    /// <see cref="RefOrNumber()"/>'s body as a static — the <c>task_ref</c>-or-numeric-id fallback for a
    /// caller holding a task_ref string alongside a task_number without building a context first.
    /// </summary>
    public static string RefOrNumber(string? taskRef, int taskNumber) =>
        !string.IsNullOrWhiteSpace(taskRef) ? taskRef : taskNumber.ToString();
}
