using PriroTec.Conductor.Messages;
using PriroTec.ProbeSuite.Orchestration.Screens;

namespace PriroTec.Conductor.Probes;

/// <summary>Bir model/araç KV derinliğinde sweep özeti: hangi arm açık, hangi arm kapalı, tavanlar farklı mı.</summary>
public static class SweepComparison
{
  /// <param name="arms">Etiket çözümünden gelen koşular.</param>
  /// <param name="ceilings">Koşularla aynı sırada, en yeni ölçüm (dönük State True/False olabilir).</param>
  public static SweepView Build(string sweepId, string modelKey, IReadOnlyList<ProbeRunRecord> arms, IReadOnlyList<MeasuredCeiling> ceilings)
  {
    var rows = new List<SweepArmView>();

    for (var i = 0; i < arms.Count; i++)
    {
      var arm = arms[i];
      var ceiling = i < ceilings.Count ? ceilings[i] : null;

      rows.Add(new SweepArmView(
        arm.Id,
        arm.Status.ToString().ToLowerInvariant(),
        ceiling?.KCacheQuantization,
        ceiling?.VCacheQuantization,
        ceiling?.DiskConfigHash,
        ceiling?.State,
        ceiling?.Ceiling,
        ceiling?.CeilingTps,
        ceiling?.HeadroomMib,
        ceiling?.Hardware));
    }

    return new SweepView(sweepId, modelKey, State(rows), rows, Delta(rows), Warnings(rows));
  }

  static string State(IReadOnlyList<SweepArmView> arms)
  {
    if (arms.Count == 0)
      return "BOS";

    if (arms.Any(a => a.RunStatus is "queued" or "running"))
      return "KOSUYOR";

    if (arms.Count == 1)
      return "AYAR_BEKLIYOR";

    return arms.All(a => a.Ceiling is > 0)
      ? "TAMAM"
      : "EKSIK";
  }

  static SweepDeltaView? Delta(IReadOnlyList<SweepArmView> arms)
  {
    if (arms.Count < 2)
      return null;

    var from = arms[0];
    var to = arms[1];

    return new SweepDeltaView(
      Difference(from.Ceiling, to.Ceiling),
      Percent(from.Ceiling, to.Ceiling),
      Difference(from.CeilingTps, to.CeilingTps),
      Percent(from.CeilingTps, to.CeilingTps));
  }

  static IReadOnlyList<string> Warnings(IReadOnlyList<SweepArmView> arms)
  {
    var warnings = new List<string>();

    if (arms.Count < 2)
      return warnings;

    var from = arms[0];
    var to = arms[1];

    if (Same(from.KCacheQuantization, to.KCacheQuantization)
      && Same(from.VCacheQuantization, to.VCacheQuantization))
    {
      warnings.Add(ConductorMessages.Text("probe.sweep.warning#kv.same", ("k", Show(from.KCacheQuantization)), ("v", Show(from.VCacheQuantization))));
    }

    if (from.Hardware is null || to.Hardware is null)
    {
      warnings.Add(ConductorMessages.Text("probe.sweep.warning#hardware.missing"));
    }
    else if (from.Hardware.TotalVramMib != to.Hardware.TotalVramMib
      || from.Hardware.SystemRamMib != to.Hardware.SystemRamMib)
    {
      warnings.Add(ConductorMessages.Text("probe.sweep.warning#hardware.mismatch",
        ("vramFrom", Show(from.Hardware.TotalVramMib)),
        ("vramTo", Show(to.Hardware.TotalVramMib)),
        ("ramFrom", Show(from.Hardware.SystemRamMib)),
        ("ramTo", Show(to.Hardware.SystemRamMib))));
    }
    else if (!Same(from.Hardware.Engine?.Version, to.Hardware.Engine?.Version))
    {
      warnings.Add(ConductorMessages.Text("probe.sweep.warning#engine.mismatch",
        ("from", Show(from.Hardware.Engine?.Version)),
        ("to", Show(to.Hardware.Engine?.Version))));
    }

    return warnings;
  }

  static double? Difference(double? from, double? to)
    => from is { } f && to is { } t
      ? Math.Round(t - f, 2)
      : null;

  static long? Difference(long? from, long? to)
    => from is { } f && to is { } t ? t - f : null;

  static double? Percent(double? from, double? to) => from is > 0 && to is { } t
    ? Math.Round((t - from.Value) / from.Value * 100, 1)
    : null;

  static double? Percent(long? from, long? to) => from is > 0 && to is { } t
    ? Math.Round((double)(t - from.Value) / from.Value * 100, 1)
    : null;

  static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.Ordinal);

  static string Show(object? value) => value?.ToString()
    ?? ConductorMessages.Text("probe.sweep.warning#part.unknown");
}

/// <param name="SweepId">Kullanıcı etiketi (yoksa model/araç çifti).</param>
/// <param name="ModelKey">Sweep edilen model.</param>
/// <param name="State">KOSUYOR/BOS/AYAR_BEKLIYOR/TAMAM/EKSIK.</param>
/// <param name="Arms">Seçilen arm'lar, sıralı.</param>
/// <param name="Delta">İlk iki arm arasındaki tavan farkı.</param>
/// <param name="Warnings">Tavan farkını okumayı zorlaştıran koşullar.</param>
public sealed record SweepView(
  string SweepId,
  string ModelKey,
  string State,
  IReadOnlyList<SweepArmView> Arms,
  SweepDeltaView? Delta,
  IReadOnlyList<string> Warnings);

/// <param name="RunId">Koşunun kendi kimliği; tekrar koşmak için.</param>
/// <param name="RunStatus">queued/running/completed/cancelled/failed.</param>
/// <param name="KCacheQuantization">Bu arm'da etkin K cache hassasiyeti.</param>
/// <param name="VCacheQuantization">Bu arm'da etkin V cache hassasiyeti.</param>
/// <param name="DiskConfigHash">Etkin araç-KV ayarının kanıtı.</param>
/// <param name="CeilingState">Okunan ölçümün state'i (True/False); ölçüm yoksa null.</param>
/// <param name="Ceiling">En ucuz aktif nokta; yoksa null (ölçüm yok yahut DoubleFail).</param>
/// <param name="CeilingTps">O noktadaki token/saniye.</param>
/// <param name="HeadroomMib">KV'nin durduğu noktadaki en dar headroom.</param>
/// <param name="Hardware">Koşunun ölçüldüğü donanım imzası. Sorgu anındaki değil, o anki.</param>
public sealed record SweepArmView(
  string RunId,
  string RunStatus,
  string? KCacheQuantization,
  string? VCacheQuantization,
  string? DiskConfigHash,
  string? CeilingState,
  long? Ceiling,
  double? CeilingTps,
  int? HeadroomMib,
  HardwareSignature? Hardware);

/// <param name="CeilingDelta">to.Ceiling - from.Ceiling; biri yoksa null.</param>
/// <param name="CeilingPercent">Göreli fark yüzdesi; from 0/yoksa null.</param>
/// <param name="TpsDelta">to.CeilingTps - from.CeilingTps; biri yoksa null.</param>
/// <param name="TpsPercent">Göreli fark yüzdesi; from 0/yoksa null.</param>
public sealed record SweepDeltaView(
  long? CeilingDelta,
  double? CeilingPercent,
  double? TpsDelta,
  double? TpsPercent);
