/*
 * Resolves a requested scope edit from the latest status snapshot, then previews it or applies it
 * to the project's workspace checkout. Both entry points first look up the edit and its checkout
 * path. A missing edit or checkout becomes a blocker in the preview but a rejection exception in
 * apply. Preview measures the checkout itself and calls Evaluate directly. Apply hands Evaluate to
 * the clone applier as a callback that receives the measured base, so both buttons share the same
 * blockers and diff.
 */
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Builds;
using PriroTec.Conductor.Errors;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Status;

/// <summary>Scope duzenlemesi — ONIZLE ve "Uygula".</summary>
/// <remarks>
/// <para>Bu hizmet, projenin workspace'indeki kopyayi olcup <see cref="ScopeEdits"/>'e
/// verir. Onizleme dosyaya asla yazmaz; yazma yalniz "Uygula" ile
/// <see cref="ScopeCloneApply"/> uzerinden yapilir.</para>
/// </remarks>
public sealed class ScopeApplyService {
  /// <summary>
  /// Snapshot source; FindEdit reads only its last view.
  /// </summary>
  private readonly SystemStatusMonitor monitor;
  private readonly ScopeCloneApply clones;
  /// <summary>
  /// Read here only for Worktree.ScopesFile, the file path placed in the preview target.
  /// </summary>
  private readonly IOptions<ConductorOptions> options;

  public ScopeApplyService(SystemStatusMonitor monitor, ScopeCloneApply clones, IOptions<ConductorOptions> options) {
    this.monitor = monitor;
    this.clones = clones;
    this.options = options;
  }

  /// <summary>Dosyaya DOKUNMADAN, Uygula'nin ne yazacagini gosterir.</summary>
  /// <remarks>
  /// Hem "Onizle" hem "Uygula" <b>AYNI</b> dogrulama kurallarini kullanir
  /// (bkz. <see cref="Evaluate"/>).
  /// </remarks>
  public async Task<ScopeEditPreview> PreviewAsync(ScopeEditRequest request, CancellationToken ct) {
    var (suggestion, edit) = FindEdit(request);
    // No snapshot yet also yields (null, null) from FindEdit and lands here. The preview then
    // returns an otherwise-empty result with one blocker instead of throwing.
    if (edit == null || suggestion == null) {
      return new(null, Array.Empty<string>(), null, null, null, null, new[] { ScopeApplyBlockers.EditNotFound(request) }, null, null, null, null);
    }

    var checkout = suggestion.CheckoutPath;
    if (checkout == null) {
      return new(null, Array.Empty<string>(), null, null, null, null, new[] { ScopeApplyBlockers.CloneMissing(request.Project) }, null, null, null, null);
    }

    var measured = await clones.MeasureAsync(request.Project, checkout, ct);
    var plan = Evaluate(measured, edit, request.Chosen);

    // A target is built only when Evaluate produced new text and the measured manifest existed.
    // The step outcome is copied onto it so the preview shows the step effect.
    var target = plan is { Applied.Text: { } text, Manifest: { } manifest }
      ? ScopeEditOutcomes.Of(manifest, text, ScopeApplyTarget.RecordOf(edit, request.Chosen), options.Value.Worktree.ScopesFile)
        with { Step = plan.Step }
      : null;

    // Measurement blockers are listed before plan blockers. The commit title is always computed,
    // even when nothing can be written.
    return new(
      plan.Applied?.Diff,
      plan.Applied?.Missing ?? Array.Empty<string>(),
      plan.Applied?.Error,
      checkout,
      measured.Branch,
      measured.BaseCommit,
      measured.Blockers.Concat(plan.Blockers).ToList(),
      target,
      plan.Applied?.ErrorCode,
      plan.Applied?.ErrorParams,
      ScopeApplyTarget.CommitTitle(edit.Action, ScopeApplyTarget.TargetOf(edit, request.Chosen))
    );
  }

  /// <summary>Degisikligi kopyaya uygular ve commit'ler.</summary>
  public Task<ScopeApplyReport> ApplyAsync(ScopeEditRequest request, CancellationToken ct) {
    var (suggestion, edit) = FindEdit(request);
    if (edit == null || suggestion == null) {
      throw ConductorException.Rejected(
        "scope.apply.edit.not.found",
        $"{ScopeApplyBlockers.EditNotFound(request).Detail} Hicbir sey YAZILMADI.");
    }
    var applied = suggestion.CheckoutPath;
    if (applied == null) {
      throw ConductorException.Rejected(
        "scope.apply.clone.missing",
        $"{ScopeApplyBlockers.CloneMissing(request.Project).Detail} Hicbir sey YAZILMADI.");
    }

    // Measuring happens inside clones.ApplyAsync against request.BaseCommit. The lambda turns that
    // measured base into a ScopeClonePlan carrying either text and diff or the Invalid exception.
    return clones.ApplyAsync(
      request.Project,
      applied,
      request.BaseCommit,
      request.CommitMessage,
      measured => {
        // Same rules as the preview, re-run on the base measured at apply time.
        var plan = Evaluate(measured, edit, request.Chosen);
        return plan.Applied is { Text: { } text, Diff: { } diff }
          ? new ScopeClonePlan(plan.Blockers, text, diff, null)
          : new ScopeClonePlan(plan.Blockers, null, null, Invalid(plan.Applied));
      },
      ct
    );
  }

  /// <summary>Uygulanamayan bir duzenleme icin reddetme hatasini kurar.</summary>
  internal static ConductorException Invalid(ScopeEditResult? applied) {
    // Missing fields win over any error code. For example, Missing ["app"] gives
    // "scope.apply.fields.missing" with the list as the "missing" parameter.
    if ((applied?.Missing.Count ?? 0) > 0) {
      return ConductorException.Rejected(
        "scope.apply.fields.missing",
        $"doldurulmamis alanlar: {string.Join(", ", applied!.Missing)}. Hicbir sey YAZILMADI.",
        null,
        ErrorParams.Of(("missing", applied.Missing.ToList())));
    }
    // Otherwise uses the result's own code and message, falling back to generic ones when applied
    // is null.
    return ConductorException.Rejected(
      applied?.ErrorCode ?? "scope.apply.edit.invalid",
      $"{applied?.Error ?? "duzenleme uygulanamadi"}. Hicbir sey YAZILMADI.",
      null,
      applied?.ErrorParams);
  }

  /// <summary>
  /// Manifest and Tree are set only when measurement had both. Step is set only for step actions.
  /// </summary>
  private sealed record Plan(
    ScopeEditResult? Applied,
    IReadOnlyList<ScopeApplyBlocker> Blockers,
    string? Manifest = null,
    IBuildTreeView? Tree = null,
    ScopeStepOutcome? Step = null);

  /// <summary>
  /// <see cref="PreviewAsync"/> ve <see cref="ApplyAsync"/> ortak kullanir ki iki dugme
  /// ayni blocker'i ve ayni diff'i tasisin. <paramref name="chosen"/> secicilerin SECTIGI
  /// dalin ADI (bkz. <see cref="ScopeApplyTarget.TargetOf"/>).
  /// </summary>
  private static Plan Evaluate(ScopeCloneBase? measured, ScopeEdit edit, IReadOnlyDictionary<string, IReadOnlyList<string>>? chosen) {
    // A null measurement or one lacking manifest or tree gives a plan with no result and no
    // blockers. Apply then rejects it through Invalid(null).
    if (measured is not { Manifest: { } manifest, Tree: { } tree }) {
      return new Plan(null, Array.Empty<ScopeApplyBlocker>());
    }

    var applied = ScopeEdits.Apply(manifest, edit, chosen);

    // Only "adim-sil" and "adim-hedef" get a step outcome, and only when Apply produced text.
    var step = edit is { Action: "adim-sil" or "adim-hedef" } && applied.Text is { } outcomeText
      ? ScopeStepEdit.Outcome(manifest, outcomeText, edit, tree)
      : null;
    // Unmeasured step text becomes a single blocker; otherwise the plan has none.
    return new Plan(applied, step?.UnmeasuredText is { } unmeasured ? new[] { ScopeApplyBlockers.StepUnmeasured(unmeasured) } : Array.Empty<ScopeApplyBlocker>(), manifest, tree, step);
  }

  /// <summary>Filtrenin arkasindaki duzenlemeyi per-proje snapshot'tan bulur.</summary>
  private (ScopeSuggestion?, ScopeEdit?) FindEdit(ScopeEditRequest request) =>
    monitor.View().Last is { } view
      ? view.FindEdit(request.Project, request.Kind, request.Subject, request.Action, request.App, request.Scope, request.Path, request.Step)
      : (null, null);
}
